/*
 * Builds the app's modal dialogs, most of them on SimpleDialog, whose Add places a labeled control
 * and returns it, and whose AddButtons creates the Ok button. In each constructor, controls are
 * added first, then AddButtons, then an Ok.Click handler checks the input. Setting DialogResult
 * back to None in that handler stops the close that OK would otherwise cause, so the user can
 * correct the input. After ShowDialog, callers read results from public fields or properties.
 * AlarmDialog and SettingsDialog instead write into the Settings object they were given, and
 * SyncDialog hands its work to an async function supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RadioGo
{
    class AddStationDialog : SimpleDialog
    {
        readonly TextBox name, url, country;
        /// <summary>
        /// Stays null unless OK is pressed with a link that passes the scheme check.
        /// </summary>
        public Station Result;
        public AddStationDialog() : base("Add a station by link")
        {
            name = Add<TextBox>("Station &name:", new TextBox());
            url = Add<TextBox>("Station &link (starts with http):", new TextBox());
            country = Add<TextBox>("&Country (you can leave it empty):", new TextBox());
            AddButtons();
            Ok.Click += (o, e) =>
            {
                string u = url.Text.Trim();
                if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "The link must start with http:// or https://", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Resetting DialogResult keeps the dialog open, and focus goes back to the
                    // link box so it can be corrected.
                    DialogResult = DialogResult.None; url.Focus(); return;
                }
                string nm = name.Text.Trim();
                // A blank name falls back to the link itself, so the station still has a visible
                // name.
                if (nm.Length == 0) nm = u;
                // Country may be an empty string. Every field is trimmed.
                Result = new Station { Name = nm, Url = u, Country = country.Text.Trim() };
            };
        }
    }

    // sleep timer: 0 means turn it off
    class SleepDialog : SimpleDialog
    {
        /// <summary>
        /// Each index here matches the list item at the same position, and Minutes is looked up by
        /// the selected index.
        /// </summary>
        static readonly int[] Options = { 0, 15, 30, 45, 60, 90, 120, 180 };
        readonly ListBox choices;
        /// <summary>
        /// -1 means no choice was confirmed (the dialog was cancelled). 0 means the user asked to
        /// turn the timer off.
        /// </summary>
        public int Minutes = -1;
        public SleepDialog(string status) : base("Sleep timer")
        {
            // A MaximumSize height of 0 with width 400 lets the label wrap onto more lines instead
            // of growing wider.
            Add<Label>(null, new Label { Text = status, AutoSize = true, MaximumSize = new Size(400, 0) });
            choices = Add<ListBox>("&Stop the radio after:", new ListBox { Width = 380, Height = 170 });
            // Labels are built from minutes. For example, 45 gives "45 minutes", 60 gives "1
            // hour", 90 gives m/60=1 and m%60=30, so "1 hour 30 minutes", and 180 gives "3 hours".
            foreach (int m in Options)
                choices.Items.Add(m == 0 ? "Turn the sleep timer off" :
                                  m < 60 ? m + " minutes" :
                                  (m / 60) + (m / 60 == 1 ? " hour" : " hours") + (m % 60 > 0 ? " " + m % 60 + " minutes" : ""));
            // Index 2 preselects 30 minutes.
            choices.SelectedIndex = 2;
            choices.DoubleClick += (o, e) => Ok.PerformClick();
            AddButtons();
            // Math.Max turns a missing selection (-1) into index 0, which turns the timer off,
            // instead of causing an out-of-range lookup.
            Ok.Click += (o, e) => Minutes = Options[Math.Max(0, choices.SelectedIndex)];
        }
    }

    // the alarm settings
    class AlarmDialog : SimpleDialog
    {
        readonly CheckBox on, daily;
        readonly NumericUpDown hour, minute;
        readonly ComboBox station;
        /// <summary>
        /// Choices offered in the combo box. Every entry comes from Copy() or is newly built, so
        /// the list never holds the caller's objects.
        /// </summary>
        readonly List<Station> stations;
        public AlarmDialog(Settings s, List<Station> favorites, Station current) : base("Alarm")
        {
            // the current station, then the favorites, then the saved alarm station if it is not among them
            stations = new List<Station>();
            if (current != null) stations.Add(current.Copy());
            foreach (Station f in favorites)
                if (!stations.Any(x => x.SameAs(f))) stations.Add(f.Copy());
            // The saved alarm station is matched by URL, ignoring case. When missing, it is
            // inserted at index 0, ahead of the current station, with no country set.
            if (s.AlarmUrl.Length > 0 && !stations.Any(x => string.Equals(x.Url, s.AlarmUrl, StringComparison.OrdinalIgnoreCase)))
                stations.Insert(0, new Station { Name = s.AlarmName, Url = s.AlarmUrl });

            on = Add<CheckBox>(null, new CheckBox { Text = "&Turn the alarm on", Checked = s.AlarmOn, AutoSize = true });
            // Minimum and Maximum are assigned before Value in the initializer. NumericUpDown
            // throws if Value falls outside that range, so the saved hour must lie between 0 and
            // 23.
            hour = Add<NumericUpDown>("&Hour (0 to 23, for example 6 for 6 in the morning, 18 for 6 in the evening):",
                new NumericUpDown { Minimum = 0, Maximum = 23, Value = s.AlarmHour, Width = 100 });
            minute = Add<NumericUpDown>("&Minute (0 to 59):", new NumericUpDown { Minimum = 0, Maximum = 59, Value = s.AlarmMinute, Width = 100 });
            station = Add<ComboBox>("&Station to play:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // The combo box gets yet another Copy of each entry, with ShowCountry switched off.
            // The stations list itself keeps its own setting.
            foreach (Station x in stations) { Station copy = x.Copy(); copy.ShowCountry = false; station.Items.Add(copy); }
            // FindIndex gives -1 when no station has the saved URL, for example when no alarm was
            // ever set.
            int which = stations.FindIndex(x => string.Equals(x.Url, s.AlarmUrl, StringComparison.OrdinalIgnoreCase));
            // With no match, the first entry is selected. With an empty list, nothing is selected,
            // and OK then refuses to turn the alarm on.
            if (station.Items.Count > 0) station.SelectedIndex = Math.Max(0, which);
            daily = Add<CheckBox>(null, new CheckBox { Text = "&Every day (if not checked, the alarm rings once)", Checked = s.AlarmDaily, AutoSize = true });
            Add<Label>(null, new Label { Text = "Radio Go must stay open for the alarm to ring. The sound starts low and rises slowly.",
                AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Click += (o, e) =>
            {
                // The check only applies when the alarm is on. With the alarm off, the times and
                // daily flag are saved even without a station.
                if (on.Checked && station.SelectedItem == null)
                {
                    MessageBox.Show(this, "Please play a station or add a favorite first, then set the alarm.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None; return;
                }
                // Settings are changed only on OK. Cancelling leaves the passed Settings object
                // untouched.
                s.AlarmOn = on.Checked;
                s.AlarmHour = (int)hour.Value;
                s.AlarmMinute = (int)minute.Value;
                s.AlarmDaily = daily.Checked;
                Station pick = station.SelectedItem as Station;
                // With no selection, the previous alarm URL and name are kept.
                if (pick != null) { s.AlarmUrl = pick.Url; s.AlarmName = pick.Name; }
                // AlarmLastDay is cleared on every OK, whatever was changed.
                s.AlarmLastDay = "";
            };
        }
    }

    // the settings window
    class SettingsDialog : SimpleDialog
    {
        public SettingsDialog(Settings s, Player player) : base("Settings")
        {
            // Combo index 0 is "Windows default", so the device at position i in devs sits at
            // combo index i+1.
            List<string> devs = Player.Devices();
            ComboBox device = Add<ComboBox>("&Sound output (where you hear the radio):", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            device.Items.Add("Windows default");
            foreach (string d in devs) device.Items.Add(d);
            // IndexOf gives -1 for an unknown or empty saved device, and -1+1 selects "Windows
            // default". A saved device at devs[2] selects index 3.
            device.SelectedIndex = Math.Max(0, devs.IndexOf(s.Device) + 1);

            ComboBox eq = Add<ComboBox>("&Equalizer:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            eq.Items.AddRange(new object[] { "Normal", "Bass boost", "Voice" });
            // A saved equalizer name not in the three choices falls back to "Normal".
            eq.SelectedItem = eq.Items.Contains(s.Equalizer) ? s.Equalizer : "Normal";

            // As with the alarm hour, Value is set after the range, and a saved balance outside
            // -100..100 would throw.
            NumericUpDown balance = Add<NumericUpDown>("&Balance (minus 100 = left only, 0 = middle, 100 = right only):",
                new NumericUpDown { Minimum = -100, Maximum = 100, Increment = 10, Value = s.Balance, Width = 100 });
            var boost = Add<CheckBox>(null, new CheckBox { Text = "Allow volume &above 100 percent, up to 150 (for quiet stations)", Checked = s.AllowBoost, AutoSize = true });
            var fade = Add<CheckBox>(null, new CheckBox { Text = "&Fade the sound in and out when starting and stopping", Checked = s.Fade, AutoSize = true });
            var last = Add<CheckBox>(null, new CheckBox { Text = "&Play the last station when Radio Go opens", Checked = s.PlayLastOnStart, AutoSize = true });
            var upd = Add<CheckBox>(null, new CheckBox { Text = "Check for &updates when Radio Go opens", Checked = s.CheckUpdates, AutoSize = true });

            // where recordings go: a folder the player can choose
            FlowLayoutPanel recRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            TextBox rec = new TextBox { Text = s.RecordDir, Width = 300 };
            // The path can only change through the two buttons, never by typing.
            rec.ReadOnly = true;
            rec.AccessibleName = "Recordings folder";
            Button change = new Button { Text = "&Change folder...", AutoSize = true };
            Button back = new Button { Text = "&Default folder", AutoSize = true };
            recRow.Controls.AddRange(new Control[] { rec, change, back });
            Add<FlowLayoutPanel>("Recordings folder:", recRow);
            // Pending folder choice, written to s.RecordFolder only on OK. The box starts by
            // showing RecordDir, and the Default button sets this to "" while showing
            // Storage.DefaultRecordDir, so an empty RecordFolder stands for the default folder.
            string recFolder = s.RecordFolder;
            change.Click += (o, e) =>
            {
                // The browser opens at s.RecordDir, not at a choice made earlier in this session,
                // and is disposed after each use.
                using (var ff = new FolderBrowserDialog
                {
                    Description = "Choose where recordings are saved",
                    SelectedPath = s.RecordDir
                })
                    if (ff.ShowDialog(this) == DialogResult.OK) { recFolder = ff.SelectedPath; rec.Text = recFolder; }
            };
            back.Click += (o, e) =>
            {
                recFolder = "";
                rec.Text = Storage.DefaultRecordDir;
            };

            AddButtons();
            Ok.Click += (o, e) =>
            {
                // Index 0 ("Windows default") is stored as an empty string, the same form IndexOf
                // maps back to index 0.
                string newDevice = device.SelectedIndex <= 0 ? "" : (string)device.SelectedItem;
                // SetDevice is called only when the device really changed.
                if (newDevice != s.Device) player.SetDevice(newDevice);
                s.Equalizer = (string)eq.SelectedItem;
                s.Balance = (int)balance.Value;
                s.AllowBoost = boost.Checked;
                // Turning boost off pulls a volume above 100 down to 100, so it stays inside the
                // allowed range.
                if (!s.AllowBoost && s.Volume > 100) s.Volume = 100;
                s.Fade = fade.Checked;
                s.PlayLastOnStart = last.Checked;
                s.CheckUpdates = upd.Checked;
                s.RecordFolder = recFolder;
                // The three player calls come last, after every settings field has been written.
                player.ApplyEqualizer(); player.ApplyBalance(); player.ApplyVolume();
            };
        }
    }

    // the About window: brand color, logo and the web site link
    sealed class AboutDialog : Form
    {
        /// <summary>
        /// A plain Form, not a SimpleDialog, so its layout, buttons and theme are set up by hand.
        /// </summary>
        public AboutDialog()
        {
            Text = "About Radio Go";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(520, 380);

            Panel head = new Panel { Dock = DockStyle.Top, Height = 110, BackColor = Theme.Navy, Padding = new Padding(24, 14, 24, 14), Tag = "brand" };
            head.Controls.Add(new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = Theme.Picture("logo-dark.png"), AccessibleName = "Radio Go", AccessibleRole = AccessibleRole.Graphic });

            // A read-only multiline text box with an AccessibleName, so its text can be focused
            // and read line by line.
            var text = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                Dock = DockStyle.Fill,
                TabIndex = 0,
                AccessibleName = "About Radio Go",
                Text = "Radio Go " + Updater.CurrentText + "\r\n\r\n" +
                       "Accessible internet radio for Windows and Android. Discover the world, one station at a time.\r\n\r\n" +
                       "Developed by Sam Example, PriraRa. prirara.example\r\n\r\n" +
                       "Station list from radio-browser.info, refreshed every day by PriraRa. Sound by BASS from un4seen.com."
            };
            Panel body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 8) };
            body.Controls.Add(text);

            var go = new Button { Text = "Visit &prirara.example", AutoSize = true, TabIndex = 1 };
            // Any failure to open the web page is swallowed, and nothing is shown.
            go.Click += (o, e) => { try { System.Diagnostics.Process.Start("https://prirara.example/software/radio-go"); } catch { } };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, TabIndex = 2 };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(18, 10, 18, 10) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(go);

            // Docking runs from the last-added control to the first. head takes the top and
            // buttons the bottom, and body, added first, fills what is left.
            Controls.Add(body);
            Controls.Add(buttons);
            Controls.Add(head);
            AcceptButton = ok;
            // Enter and Escape both close the window through the same OK button.
            CancelButton = ok;
            // The border and back color of the text box are set after Theme.Apply, so they are the
            // values that stay.
            Theme.Apply(this);
            text.BorderStyle = BorderStyle.None;
            text.BackColor = Theme.Back;
            // Focus goes to the text once the window is shown, and SelectionLength 0 clears any
            // selection that focusing the box leaves, so the text is not shown highlighted.
            Shown += (o, e) => { text.Focus(); text.SelectionLength = 0; };
        }
    }

    internal class ReportDialog : SimpleDialog
    {
        private readonly ComboBox problem;
        private readonly TextBox note;
        /// <summary>
        /// The public list of problem choices. Problem returns the selected string.
        /// </summary>
        public static readonly string[] Problems = { "Does not play", "Plays a different station", "Bad or broken sound", "Stops often", "Wrong name or country", "Something else" };
        public string Problem { get { return (string)problem.SelectedItem; } }
        public string Note { get { return note.Text.Trim(); } }
        public ReportDialog(Station s, bool failed) : base("Report a broken station")
        {
            // The station is shown through its string conversion.
            Add<Label>(null, new Label { Text = "Station: " + s, AutoSize = true, MaximumSize = new Size(420, 0) });
            problem = Add("&What is wrong?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            problem.Items.AddRange(Problems);
            // Preselecting the first entry means Problem has a value as soon as the dialog is
            // built. OK does no further check.
            problem.SelectedIndex = 0;
            // The note is capped at 1000 characters, and Note returns it trimmed.
            note = Add("&More about it (you can leave it empty):", new TextBox { Multiline = true, Height = 70, ScrollBars = ScrollBars.Vertical, MaxLength = 1000 });
            Add<Label>(null, new Label { Text = "The report goes to PriraRa so the station can be fixed or taken out of the list. Your name and email are not sent.", AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Text = "&Send";
        }
    }
    internal class RequestDialog : SimpleDialog
    {
        private readonly TextBox name, link, country, note;
        /// <summary>
        /// All four properties trim the text boxes on every read.
        /// </summary>
        public string StationName { get { return name.Text.Trim(); } }
        public string Link { get { return link.Text.Trim(); } }
        public string Country { get { return country.Text.Trim(); } }
        public string Note { get { return note.Text.Trim(); } }
        public RequestDialog() : base("Request a station")
        {
            Add<Label>(null, new Label { Text = "Is a station missing? Tell PriraRa, and it may be added to the list.", AutoSize = true, MaximumSize = new Size(420, 0) });
            name = Add("Station &name:", new TextBox { MaxLength = 200 });
            country = Add("&Country or city (you can leave it empty):", new TextBox { MaxLength = 100 });
            link = Add("Station &link or website, if you know it (you can leave it empty):", new TextBox { MaxLength = 1000 });
            note = Add("&Anything else (you can leave it empty):", new TextBox { Multiline = true, Height = 60, ScrollBars = ScrollBars.Vertical, MaxLength = 1000 });
            AddButtons();
            Ok.Text = "&Send";
            Ok.Click += (o, e) =>
            {
                // Only the name is required. Empty country, link and note are accepted.
                if (StationName.Length == 0)
                {
                    MessageBox.Show(this, "Please type the name of the station.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None;
                    name.Focus();
                }
            };
        }
    }
    internal class OutputDeviceDialog : SimpleDialog
    {
        private readonly ListBox list;
        /// <summary>
        /// Index 0 ("Windows default") and no selection (-1) both give an empty string.
        /// </summary>
        public string Device { get { return list.SelectedIndex > 0 ? (string)list.SelectedItem : ""; } }
        public OutputDeviceDialog(string current) : base("Sound output device")
        {
            var devices = Player.Devices();
            list = Add("&Where do you want to hear the radio?", new ListBox { Width = 380, Height = 150, IntegralHeight = false });
            list.Items.Add("Windows default");
            foreach (var d in devices) list.Items.Add(d);
            // Same mapping as in SettingsDialog: a device not found (-1) selects index 0.
            list.SelectedIndex = Math.Max(0, devices.IndexOf(current) + 1);
            // Double-clicking accepts the highlighted device and closes right away.
            list.DoubleClick += (o, e) => { DialogResult = DialogResult.OK; Close(); };
            Add<Label>(null, new Label { Text = "Plugged in a headset or speaker just now? Close this and open it again to see it.", AutoSize = true, MaximumSize = new Size(380, 0) });
            AddButtons();
        }
    }
    internal class SyncDialog : SimpleDialog
    {
        /// <summary>
        /// What the caller should do after the dialog closes, or what run was asked to do.
        /// </summary>
        public enum Want { None, Create, Join, SyncNow, ChangePin, Stop }
        public Want Result;
        /// <summary>
        /// Caller-supplied work, called with the action, sync name, PIN and new PIN. A null result
        /// means success, and any other string is a message shown to the user.
        /// </summary>
        private readonly Func<Want, string, string, string, System.Threading.Tasks.Task<string>> run;
        private readonly TextBox name, pin, pin2;
        private readonly RadioButton create, join;
        private readonly CheckBox show;
        /// <summary>
        /// Filled in only when run succeeds. They stay empty after Stop or Cancel.
        /// </summary>
        public string SyncName = "", Pin = "", NewPin = "";

        public SyncDialog(string linkedName, Func<Want, string, string, string, System.Threading.Tasks.Task<string>> run) : base("Sync favorites")
        {
            this.run = run;
            // There are two layouts. A linked computer gets the manage buttons and returns early,
            // so name, pin, pin2, create, join and show stay null there. An unlinked one gets the
            // form for creating or joining a sync name.
            if (linkedName.Length > 0)
            {
                Add<Label>(null, new Label { Text = "Your favorites sync with the sync name " + linkedName + ". They follow on your other computers and phones when Radio Go opens there.", AutoSize = true, MaximumSize = new Size(420, 0) });
                var now = Add<Button>(null, new Button { Text = "Sync &now", AutoSize = true });
                var changePin = Add<Button>(null, new Button { Text = "Change the &PIN...", AutoSize = true });
                var stop = Add<Button>(null, new Button { Text = "&Stop syncing on this computer", AutoSize = true });
                now.Click += async (o, e) => { await Do(Want.SyncNow, linkedName, "", ""); };
                changePin.Click += async (o, e) =>
                {
                    // NewPinDialog checks the PIN before OK. ChangePin is then run with an empty
                    // current PIN and the new PIN.
                    using (var dlg = new NewPinDialog())
                        if (dlg.ShowDialog(this) == DialogResult.OK) await Do(Want.ChangePin, linkedName, "", dlg.Pin);
                };
                // Stop never calls run. It only records Stop and closes with OK.
                stop.Click += (o, e) =>
                {
                    if (MessageBox.Show(this, "Stop syncing on this computer? Your favorites stay here, and the other devices keep theirs.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    Result = Want.Stop;
                    DialogResult = DialogResult.OK;
                };
                // The linked layout has no OK button, only this Close button placed straight in
                // Panel. AcceptButton is cleared so Enter does not act as OK.
                var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
                Panel.Controls.Add(close);
                CancelButton = close;
                AcceptButton = null;
                return;
            }
            Add<Label>(null, new Label { Text = "Keep the same favorites on this computer and on your phone or other computers. Choose a sync name and a PIN of 6 numbers, then use the same name and PIN in Radio Go on your other devices. No account or email is needed.", AutoSize = true, MaximumSize = new Size(420, 0) });
            create = Add<RadioButton>(null, new RadioButton { Text = "&Create a new sync name", Checked = true, AutoSize = true });
            join = Add<RadioButton>(null, new RadioButton { Text = "&Use my sync name (I made it on another device)", AutoSize = true });
            // MaxLength 30 matches the upper limit in Check.
            name = Add("Sync &name (letters and numbers, no spaces, for example carlo-radio):", new TextBox { MaxLength = 30 });
            pin = Add("PIN, &6 numbers:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            pin2 = Add("Type the PIN &again:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            show = Add<CheckBox>(null, new CheckBox { Text = "S&how the PIN", AutoSize = true });
            show.CheckedChanged += (o, e) => pin.UseSystemPasswordChar = pin2.UseSystemPasswordChar = !show.Checked;
            // pin2 is enabled only while create is checked. Joining does not ask for the PIN
            // twice, and the null passed to Check skips that comparison.
            join.CheckedChanged += (o, e) => pin2.Enabled = create.Checked;
            Add<Label>(null, new Label { Text = "Remember your sync name and PIN. If you forget the PIN, change it in Radio Go on a device that still syncs.", AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Text = "&Start syncing";
            // OK must not close the dialog by itself, because the work is async. Do closes it only
            // once run succeeds.
            Ok.DialogResult = DialogResult.None;
            Ok.Click += async (o, e) =>
            {
                var n = name.Text.Trim();
                var p = pin.Text.Trim();
                var check = Check(n, p, create.Checked ? pin2.Text.Trim() : null);
                // Only the first failed rule is shown, and focus moves to the box at fault.
                if (check != null) { MessageBox.Show(this, check.Item1, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); check.Item2.Focus(); return; }
                await Do(create.Checked ? Want.Create : Want.Join, n, p, "");
            };
        }
        /// <summary>
        /// Returns null when valid. Otherwise it returns the message and the control to focus,
        /// checked in this order: name length, name characters, first character, PIN, then the PIN
        /// repeat. "ab" fails on length, "carlo radio" on its space, and "-radio" on its first
        /// character.
        /// </summary>
        private Tuple<string, Control> Check(string n, string p, string again)
        {
            if (n.Length < 3 || n.Length > 30) return Tuple.Create("The sync name needs 3 to 30 letters or numbers.", (Control)name);
            // A character must be an ASCII letter or digit (code below 128), or one of '-', '_'
            // and '.'. Accented letters such as 'é' are rejected.
            foreach (var c in n) if (!char.IsLetterOrDigit(c) || c >= 128) if (c != '-' && c != '_' && c != '.') return Tuple.Create("A sync name uses letters, numbers, dots, dashes or underscores, without spaces.", (Control)name);
            // n[0] always exists here, because the length check above already needs at least 3
            // characters.
            if (!char.IsLetterOrDigit(n[0])) return Tuple.Create("A sync name starts with a letter or a number.", (Control)name);
            if (!IsPin(p)) return Tuple.Create("The PIN must be 6 numbers.", (Control)pin);
            if (again != null && again != p) return Tuple.Create("The two PINs are not the same. Please type them again.", (Control)pin2);
            return null;
        }
        /// <summary>
        /// Compares against '0' to '9', so only ASCII digits count. "012345" passes, while "12345"
        /// and "12a456" fail.
        /// </summary>
        public static bool IsPin(string p) { return p.Length == 6 && p.All(c => c >= '0' && c <= '9'); }
        /// <summary>
        /// Disables the whole form and shows a wait cursor while run is awaited. The finally block
        /// turns both back even if run throws.
        /// </summary>
        private async System.Threading.Tasks.Task Do(Want w, string n, string p, string newPin)
        {
            UseWaitCursor = true;
            Enabled = false;
            string message;
            try { message = await run(w, n, p, newPin); }
            finally { UseWaitCursor = false; Enabled = true; }
            // On a failure message the dialog stays open, so the user can correct the input and
            // try again.
            if (message != null) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The entered values are recorded only after run succeeds, then the dialog closes with
            // OK.
            Result = w; SyncName = n; Pin = p; NewPin = newPin;
            DialogResult = DialogResult.OK;
        }
    }
    internal class NewPinDialog : SimpleDialog
    {
        private readonly TextBox pin, pin2;
        /// <summary>
        /// Trimmed on each read, and the trimmed value is what is both checked and returned.
        /// </summary>
        public string Pin { get { return pin.Text.Trim(); } }
        public NewPinDialog() : base("Change the PIN")
        {
            pin = Add("New PIN, &6 numbers:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            pin2 = Add("Type the new PIN &again:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            var show = Add<CheckBox>(null, new CheckBox { Text = "S&how the PIN", AutoSize = true });
            show.CheckedChanged += (o, e) => pin.UseSystemPasswordChar = pin2.UseSystemPasswordChar = !show.Checked;
            Add<Label>(null, new Label { Text = "Then type the new PIN in Radio Go on your other devices too (File, Sync favorites, or Settings on the phone).", AutoSize = true, MaximumSize = new Size(380, 0) });
            AddButtons();
            Ok.Click += (o, e) =>
            {
                // First checks that the PIN is six digits, then that the repeat matches it. A null
                // message means the input is valid and OK may close the dialog.
                var message = !SyncDialog.IsPin(Pin) ? "The PIN must be 6 numbers."
                    : pin2.Text.Trim() != Pin ? "The two PINs are not the same. Please type them again." : null;
                // On any error the dialog stays open and focus returns to the first PIN box.
                if (message != null) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.None; pin.Focus(); }
            };
        }
    }
}
