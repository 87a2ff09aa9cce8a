/*
 * Shows a dialog that scans for cast devices in the background and reports either the chosen
 * device in Result or a request to stop in StopCasting. The Shown event starts the first scan.
 * Each scan clears the list, runs CastFinder.Find on the thread pool and fills the list back on
 * the UI thread. Cast or a double click sets Result and closes with OK. Stop casting sets
 * StopCasting and also closes with OK, so callers must check both fields.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>
    /// Finds TVs and speakers on the network, lets the user choose one, and stops casting. The
    /// search runs in the background so the dialog does not freeze for the whole scan.
    /// </summary>
    sealed class CastDialog : SimpleDialog
    {
        private readonly ListBox list;
        private readonly Label status;
        private readonly Button search;
        private readonly Button stopCast;
        /// <summary>
        /// Stays null when the dialog closes through Stop casting or Close.
        /// </summary>
        public CastDevice Result;         // what to cast to, or null when stopped
        public bool StopCasting;

        public CastDialog(CastDevice now) : base("Cast to a TV or speaker")
        {
            status = Add<Label>(null, new Label { AutoSize = true, MaximumSize = new Size(460, 0) });
            list = Add<ListBox>("&Devices:", new ListBox { Width = 460, Height = 180, IntegralHeight = false });
            list.DoubleClick += (o, e) => Choose();
            Ok.Text = "&Cast";
            // None keeps a click on Cast from closing the dialog by itself, so Choose can refuse
            // an empty selection and keep the dialog open.
            Ok.DialogResult = DialogResult.None;
            Ok.Click += (o, e) => Choose();
            Cancel.Text = "Close";

            search = new Button { Text = "&Search again", AutoSize = true };
            search.Click += (o, e) => Search();
            // Usable only when a device is already being cast to.
            stopCast = new Button { Text = "S&top casting", AutoSize = true, Enabled = now != null };
            stopCast.Click += (o, e) => { StopCasting = true; DialogResult = DialogResult.OK; };
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, Margin = new Padding(0, 12, 0, 0) };
            row.Controls.AddRange(new Control[] { Ok, search, stopCast, Cancel });
            Panel.Controls.Add(row);

            status.Text = now != null ? "Now casting to " + now.Name + "." : "";
            Shown += (o, e) => Search();
        }

        private void Search()
        {
            list.Items.Clear();
            // Stays disabled until the scan ends, so a second click cannot start an overlapping
            // scan.
            search.Enabled = false;
            Tell("Searching for TVs and speakers...");
            Task.Run(() => CastFinder.Find(3500)).ContinueWith(t =>
            {
                // The continuation runs off the UI thread, so a dialog already closed is skipped
                // and any other result is posted back to the UI thread with BeginInvoke.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    search.Enabled = true;
                    // A failed or cancelled scan is shown the same way as finding nothing.
                    var found = t.Status == TaskStatus.RanToCompletion ? t.Result : new System.Collections.Generic.List<CastDevice>();
                    foreach (var c in found) list.Items.Add(c);
                    if (found.Count == 0)
                    {
                        Tell("No TV or speaker was found. It must be on and on the same Wi-Fi as this computer. Then choose Search again.");
                        return;
                    }
                    Tell(found.Count == 1 ? "1 device found." : found.Count + " devices found.");
                    list.SelectedIndex = 0;
                    list.Focus();
                }));
            });
        }

        private void Tell(string text)
        {
            status.Text = text;
            Speech.Say(text, true);
        }

        private void Choose()
        {
            var c = list.SelectedItem as CastDevice;
            if (c == null) { Tell("Choose a device first."); return; }
            Result = c;
            DialogResult = DialogResult.OK;
        }
    }
}
