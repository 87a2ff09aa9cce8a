using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>
    /// Result stays null unless OK passes the link check, so callers can test it for null.
    /// </summary>
    class AddStationDialog : SimpleDialog
    {
        readonly TextBox name, url, country;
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
                    // Setting DialogResult back to None keeps the form open, so the user can
                    // correct the link in place.
                    DialogResult = DialogResult.None; url.Focus(); return;
                }
                string nm = name.Text.Trim();
                // An empty name falls back to the link, so a station is never saved without a
                // name.
                if (nm.Length == 0) nm = u;
                Result = new Station { Name = nm, Url = u, Country = country.Text.Trim() };
            };
        }
    }

    // sleep timer: 0 means turn it off
    class SleepDialog : SimpleDialog
    {
        /// <summary>
        /// The order must match the list items one to one, because Minutes is read back by
        /// SelectedIndex.
        /// </summary>
        static readonly int[] Options = { 0, 15, 30, 45, 60, 90, 120, 180 };
        readonly ListBox choices;
        /// <summary>
        /// Stays -1 unless OK is pressed, which tells a cancel apart from 0, meaning "turn off".
        /// </summary>
        public int Minutes = -1;
        public SleepDialog(string status) : base("Sleep timer")
        {
            Add<Label>(null, new Label { Text = status, AutoSize = true, MaximumSize = new Size(400, 0) });
            choices = Add<ListBox>("&Stop the radio after:", new ListBox { Width = 380, Height = 170 });
            foreach (int m in Options)
                choices.Items.Add(m == 0 ? "Turn the sleep timer off" :
                                  m < 60 ? m + " minutes" :
                                  (m / 60) + (m == 60 ? " hour" : " hours") + (m % 60 > 0 ? " " + m % 60 + " minutes" : ""));
            // Index 2 is 30 minutes, the default choice.
            choices.SelectedIndex = 2;
            choices.DoubleClick += (o, e) => Ok.PerformClick();
            AddButtons();
            // Math.Max maps "nothing selected" (-1) to index 0, which turns the timer off.
            Ok.Click += (o, e) => Minutes = Options[Math.Max(0, choices.SelectedIndex)];
        }
    }

    // the alarm settings
    class AlarmDialog : SimpleDialog
    {
        readonly CheckBox on, daily;
        readonly NumericUpDown hour, minute;
        readonly ComboBox station;
        readonly List<Station> stations;
        public AlarmDialog(Settings s, List<Station> favorites, Station current) : base("Alarm")
        {
            // the current station, then the favorites, then the saved alarm station if it is not among them
            stations = new List<Station>();
            if (current != null) stations.Add(current.Copy());
            foreach (Station f in favorites)
                if (!stations.Any(x => x.SameAs(f))) stations.Add(f.Copy());
            // The URL match ignores case, and the saved alarm station goes to the front of the
            // list, not the end.
            if (s.AlarmUrl.Length > 0 && !stations.Any(x => string.Equals(x.Url, s.AlarmUrl, StringComparison.OrdinalIgnoreCase)))
                stations.Insert(0, new Station { Name = s.AlarmName, Url = s.AlarmUrl });

            on = Add<CheckBox>(null, new CheckBox { Text = "&Turn the alarm on", Checked = s.AlarmOn, AutoSize = true });
            hour = Add<NumericUpDown>("&Hour (0 to 23, for example 6 for 6 in the morning, 18 for 6 in the evening):",
                new NumericUpDown { Minimum = 0, Maximum = 23, Value = s.AlarmHour, Width = 100 });
            minute = Add<NumericUpDown>("&Minute (0 to 59):", new NumericUpDown { Minimum = 0, Maximum = 59, Value = s.AlarmMinute, Width = 100 });
            station = Add<ComboBox>("&Station to play:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            // The items are added in the same order as stations, so a combo index points at the
            // same station in both.
            foreach (Station x in stations) { Station c0 = x.Copy(); c0.ShowCountry = false; station.Items.Add(c0); }
            int which = stations.FindIndex(x => string.Equals(x.Url, s.AlarmUrl, StringComparison.OrdinalIgnoreCase));
            // When the saved URL is not found, which is -1 and the first station is picked. With
            // an empty list nothing is selected.
            if (station.Items.Count > 0) station.SelectedIndex = Math.Max(0, which);
            daily = Add<CheckBox>(null, new CheckBox { Text = "&Every day (if not checked, the alarm rings once)", Checked = s.AlarmDaily, AutoSize = true });
            Add<Label>(null, new Label { Text = "Radio Go must stay open for the alarm to ring. The sound starts low and rises slowly.",
                AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Click += (o, e) =>
            {
                // Only a turned-on alarm needs a station; turning it off with an empty list is
                // allowed.
                if (on.Checked && station.SelectedItem == null)
                {
                    MessageBox.Show(this, "Please play a station or add a favorite first, then set the alarm.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None; return;
                }
                s.AlarmOn = on.Checked;
                s.AlarmHour = (int)hour.Value;
                s.AlarmMinute = (int)minute.Value;
                s.AlarmDaily = daily.Checked;
                Station pick = station.SelectedItem as Station;
                // With no station picked, the saved alarm station is left as it was.
                if (pick != null) { s.AlarmUrl = pick.Url; s.AlarmName = pick.Name; }
                s.AlarmLastDay = "";
            };
        }
    }

    // the settings window
    class SettingsDialog : SimpleDialog
    {
        public SettingsDialog(Settings s, Player player) : base("Settings")
        {
            List<string> devs = Player.Devices();
            ComboBox device = Add<ComboBox>("&Sound output (where you hear the radio):", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            device.Items.Add("Windows default");
            foreach (string d in devs) device.Items.Add(d);
            // Item 0 is "Windows default", so the device indexes shift by one. A saved device at
            // devs[2] selects item 3. A missing device gives -1 + 1 = 0.
            device.SelectedIndex = Math.Max(0, devs.IndexOf(s.Device) + 1);

            ComboBox eq = Add<ComboBox>("&Equalizer:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            eq.Items.AddRange(new object[] { "Normal", "Bass boost", "Voice" });
            // A saved equalizer name that is not in the list falls back to "Normal".
            eq.SelectedItem = eq.Items.Contains(s.Equalizer) ? s.Equalizer : "Normal";

            NumericUpDown balance = Add<NumericUpDown>("&Balance (minus 100 = left only, 0 = middle, 100 = right only):",
                new NumericUpDown { Minimum = -100, Maximum = 100, Increment = 10, Value = s.Balance, Width = 100 });
            var boost = Add<CheckBox>(null, new CheckBox { Text = "Allow volume &above 100 percent, up to 150 (for quiet stations)", Checked = s.AllowBoost, AutoSize = true });
            var fade = Add<CheckBox>(null, new CheckBox { Text = "&Fade the sound in and out when starting and stopping", Checked = s.Fade, AutoSize = true });
            var last = Add<CheckBox>(null, new CheckBox { Text = "&Play the last station when Radio Go opens", Checked = s.PlayLastOnStart, AutoSize = true });
            var upd = Add<CheckBox>(null, new CheckBox { Text = "Check for &updates when Radio Go opens", Checked = s.CheckUpdates, AutoSize = true });

            // where recordings go: a folder the player can choose
            FlowLayoutPanel recRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            TextBox rec = new TextBox { Text = s.RecordDir, Width = 300 };
            rec.ReadOnly = true;
            rec.AccessibleName = "Recordings folder";
            Button change = new Button { Text = "&Change folder...", AutoSize = true };
            Button back = new Button { Text = "&Default folder", AutoSize = true };
            recRow.Controls.AddRange(new Control[] { rec, change, back });
            Add<FlowLayoutPanel>("Recordings folder:", recRow);
            // An empty recFolder means the default folder. The text box then shows
            // Storage.DefaultRecordDir instead.
            string recFolder = s.RecordFolder;
            change.Click += (o, e) =>
            {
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
                // "Windows default" is stored as an empty string, and the device is switched only
                // when it changed.
                string newDevice = device.SelectedIndex <= 0 ? "" : (string)device.SelectedItem;
                if (newDevice != s.Device) player.SetDevice(newDevice);
                s.Equalizer = (string)eq.SelectedItem;
                s.Balance = (int)balance.Value;
                s.AllowBoost = boost.Checked;
                // Turning boost off pulls a volume above 100 back to 100.
                if (!s.AllowBoost && s.Volume > 100) s.Volume = 100;
                s.Fade = fade.Checked;
                s.PlayLastOnStart = last.Checked;
                s.CheckUpdates = upd.Checked;
                s.RecordFolder = recFolder;
                // This runs last, after every value above is stored.
                player.ApplyEqualizer(); player.ApplyBalance(); player.ApplyVolume();
            };
        }
    }

    // the About window: brand color, logo and the web site link
    sealed class AboutDialog : Form
    {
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
            // A failure to open the browser is ignored, so the dialog stays usable.
            go.Click += (o, e) => { try { System.Diagnostics.Process.Start("https://prirara.example/software/radio-go"); } catch { } };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, TabIndex = 2 };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(18, 10, 18, 10) };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(go);

            // Docking goes from the last added control backward. The header takes the top, the
            // buttons take the bottom, and the body fills what remains.
            Controls.Add(body);
            Controls.Add(buttons);
            Controls.Add(head);
            AcceptButton = ok;
            // Esc also closes the window with OK.
            CancelButton = ok;
            Theme.Apply(this);
            // These are set after Theme.Apply so the theme does not override them.
            text.BorderStyle = BorderStyle.None;
            text.BackColor = Theme.Back;
            // Focus is given once the window is shown, and the selection is cleared so the text is
            // not all highlighted.
            Shown += (o, e) => { text.Focus(); text.SelectionLength = 0; };
        }
    }
}
