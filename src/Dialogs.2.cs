using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RadioGo
{
    internal class ReportDialog : SimpleDialog
    {
        private readonly ComboBox problem;
        private readonly TextBox note;
        public static readonly string[] Problems = { "Does not play", "Plays a different station", "Bad or broken sound", "Stops often", "Wrong name or country", "Something else" };
        /// <summary>
        /// Never null, because the list is drop-down only and starts on the first problem.
        /// </summary>
        public string Problem { get { return (string)problem.SelectedItem; } }
        public string Note { get { return note.Text.Trim(); } }
        public ReportDialog(Station s, bool failed) : base("Report a broken station")
        {
            Add<Label>(null, new Label { Text = "Station: " + s, AutoSize = true, MaximumSize = new Size(420, 0) });
            problem = Add("&What is wrong?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            problem.Items.AddRange(Problems);
            problem.SelectedIndex = 0;
            note = Add("&More about it (you can leave it empty):", new TextBox { Multiline = true, Height = 70, ScrollBars = ScrollBars.Vertical, MaxLength = 1000 });
            Add<Label>(null, new Label { Text = "The report goes to PriraRa so the station can be fixed or taken out of the list. Your name and email are not sent.", AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Text = "&Send";
        }
    }
    internal class RequestDialog : SimpleDialog
    {
        private readonly TextBox name, link, country, note;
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
                if (StationName.Length == 0)
                {
                    MessageBox.Show(this, "Please type the name of the station.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The button has already set the form's result before Click runs. Resetting it
                    // to None keeps the dialog open.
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
        /// Index 0 is "Windows default", which is returned as "".
        /// </summary>
        public string Device { get { return list.SelectedIndex > 0 ? (string)list.SelectedItem : ""; } }
        public OutputDeviceDialog(string current) : base("Sound output device")
        {
            var devices = Player.Devices();
            list = Add("&Where do you want to hear the radio?", new ListBox { Width = 380, Height = 150, IntegralHeight = false });
            list.Items.Add("Windows default");
            foreach (var d in devices) list.Items.Add(d);
            // An unknown or empty current device gives IndexOf -1, so "Windows default" is
            // selected.
            list.SelectedIndex = Math.Max(0, devices.IndexOf(current) + 1);
            list.DoubleClick += (o, e) => { DialogResult = DialogResult.OK; Close(); };
            Add<Label>(null, new Label { Text = "Plugged in a headset or speaker just now? Close this and open it again to see it.", AutoSize = true, MaximumSize = new Size(380, 0) });
            AddButtons();
        }
    }
    /// <summary>
    /// Each action runs through run while the dialog stays open. run returns null on success, or a
    /// message to show.
    /// </summary>
    internal class SyncDialog : SimpleDialog
    {
        public enum Want { None, Create, Join, SyncNow, ChangePin, Stop }
        public Want Result;
        private readonly Func<Want, string, string, string, System.Threading.Tasks.Task<string>> run;
        private readonly TextBox name, pin, pin2;
        private readonly RadioButton create, join;
        private readonly CheckBox show;
        public string SyncName = "", Pin = "", NewPin = "";

        public SyncDialog(string linkedName, Func<Want, string, string, string, System.Threading.Tasks.Task<string>> run) : base("Sync favorites")
        {
            this.run = run;
            if (linkedName.Length > 0)
            {
                Add<Label>(null, new Label { Text = "Your favorites sync with the sync name " + linkedName + ". They follow on your other computers and phones when Radio Go opens there.", AutoSize = true, MaximumSize = new Size(420, 0) });
                var now = Add<Button>(null, new Button { Text = "Sync &now", AutoSize = true });
                var changePin = Add<Button>(null, new Button { Text = "Change the &PIN...", AutoSize = true });
                var stop = Add<Button>(null, new Button { Text = "&Stop syncing on this computer", AutoSize = true });
                // The current PIN is not asked for here. Do gets an empty PIN and the new one.
                now.Click += async (o, e) => { await Do(Want.SyncNow, linkedName, "", ""); };
                changePin.Click += async (o, e) =>
                {
                    using (var dlg = new NewPinDialog())
                        if (dlg.ShowDialog(this) == DialogResult.OK) await Do(Want.ChangePin, linkedName, "", dlg.Pin);
                };
                stop.Click += (o, e) =>
                {
                    if (MessageBox.Show(this, "Stop syncing on this computer? Your favorites stay here, and the other devices keep theirs.", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                    // Stop makes no call through run. The caller sees Result Stop once the dialog
                    // closes.
                    Result = Want.Stop;
                    DialogResult = DialogResult.OK;
                };
                // This is the only way to close the linked view, and Escape maps to it too.
                var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, AutoSize = true, Margin = new Padding(3, 12, 3, 3) };
                Panel.Controls.Add(close);
                CancelButton = close;
                // Enter must not press any of the action buttons.
                AcceptButton = null;
                return;
            }
            Add<Label>(null, new Label { Text = "Keep the same favorites on this computer and on your phone or other computers. Choose a sync name and a PIN of 6 numbers, then use the same name and PIN in Radio Go on your other devices. No account or email is needed.", AutoSize = true, MaximumSize = new Size(420, 0) });
            create = Add<RadioButton>(null, new RadioButton { Text = "&Create a new sync name", Checked = true, AutoSize = true });
            join = Add<RadioButton>(null, new RadioButton { Text = "&Use my sync name (I made it on another device)", AutoSize = true });
            name = Add("Sync &name (letters and numbers, no spaces, for example carlo-radio):", new TextBox { MaxLength = 30 });
            pin = Add("PIN, &6 numbers:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            pin2 = Add("Type the PIN &again:", new TextBox { MaxLength = 6, UseSystemPasswordChar = true });
            show = Add<CheckBox>(null, new CheckBox { Text = "S&how the PIN", AutoSize = true });
            show.CheckedChanged += (o, e) => pin.UseSystemPasswordChar = pin2.UseSystemPasswordChar = !show.Checked;
            // Radio buttons in one group clear each other, so this fires for either choice. The
            // second PIN is only needed when creating.
            join.CheckedChanged += (o, e) => pin2.Enabled = create.Checked;
            Add<Label>(null, new Label { Text = "Remember your sync name and PIN. If you forget the PIN, change it in Radio Go on a device that still syncs.", AutoSize = true, MaximumSize = new Size(420, 0) });
            AddButtons();
            Ok.Text = "&Start syncing";
            // The dialog must not close before the async call ends. Do closes it only on success.
            Ok.DialogResult = DialogResult.None;
            Ok.Click += async (o, e) =>
            {
                var n = name.Text.Trim();
                var p = pin.Text.Trim();
                // A null second PIN means joining, where the two PINs are not compared.
                var check = Check(n, p, create.Checked ? pin2.Text.Trim() : null);
                if (check != null) { MessageBox.Show(this, check.Item1, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); check.Item2.Focus(); return; }
                await Do(create.Checked ? Want.Create : Want.Join, n, p, "");
            };
        }
        /// <summary>
        /// Returns the first problem together with the field to focus, or null when all is well.
        /// </summary>
        private Tuple<string, Control> Check(string n, string p, string again)
        {
            // Length is checked first, so n[0] below always exists.
            if (n.Length < 3 || n.Length > 30) return Tuple.Create("The sync name needs 3 to 30 letters or numbers.", (Control)name);
            // Letters and digits must be ASCII, so "é" is refused. Besides them only '-', '_' and
            // '.' pass, as in "carlo-radio" or "my.radio_2".
            foreach (var c in n) if (!char.IsLetterOrDigit(c) || c >= 128) if (c != '-' && c != '_' && c != '.') return Tuple.Create("A sync name uses letters, numbers, dots, dashes or underscores, without spaces.", (Control)name);
            // "-radio" fails here, while "radio-" passes.
            if (!char.IsLetterOrDigit(n[0])) return Tuple.Create("A sync name starts with a letter or a number.", (Control)name);
            if (!IsPin(p)) return Tuple.Create("The PIN must be 6 numbers.", (Control)pin);
            if (again != null && again != p) return Tuple.Create("The two PINs are not the same. Please type them again.", (Control)pin2);
            return null;
        }
        /// <summary>
        /// Exactly six characters '0' to '9', as in "012345". Digits of other scripts, which
        /// char.IsDigit would take, are refused.
        /// </summary>
        public static bool IsPin(string p) { return p.Length == 6 && p.All(c => c >= '0' && c <= '9'); }
        private async System.Threading.Tasks.Task Do(Want w, string n, string p, string newPin)
        {
            UseWaitCursor = true;
            // The whole form is disabled so a second click cannot start another call while one is
            // running.
            Enabled = false;
            string message;
            try { message = await run(w, n, p, newPin); }
            finally { UseWaitCursor = false; Enabled = true; }
            if (message != null) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Results are stored only after success, so a failed try leaves them as they were.
            Result = w; SyncName = n; Pin = p; NewPin = newPin;
            DialogResult = DialogResult.OK;
        }
    }
    internal class NewPinDialog : SimpleDialog
    {
        private readonly TextBox pin, pin2;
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
                // Same rules as in SyncDialog: six digits, typed the same twice.
                var message = !SyncDialog.IsPin(Pin) ? "The PIN must be 6 numbers."
                    : pin2.Text.Trim() != Pin ? "The two PINs are not the same. Please type them again." : null;
                // As in RequestDialog, None keeps the dialog open after the button has set OK.
                if (message != null) { MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.None; pin.Focus(); }
            };
        }
    }
}
