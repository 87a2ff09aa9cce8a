/*
 * Lets the user search for a weather place by name and returns the chosen Weather.Place in Result,
 * which stays null otherwise. Enter in the city box, or OK with nothing selected, runs
 * Weather.Search on the thread pool and fills the list on the UI thread. Enter in the list, a
 * double click or OK with a selection then takes the highlighted place and closes with OK.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>Finds a place by name instead of making anyone type coordinates.</summary>
    sealed class WeatherPlaceDialog : SimpleDialog
    {
        private readonly TextBox city;
        private readonly ListBox found;
        private readonly Label status;
        public Weather.Place Result;

        public WeatherPlaceDialog(string now) : base("Weather place")
        {
            status = Add<Label>(null, new Label
            {
                AutoSize = true,
                Text = now.Length > 0 ? "Now: " + now + "." : "Type your city or town, then press Enter."
            });
            city = Add<TextBox>("&City or town:", new TextBox());
            found = Add<ListBox>("&Places found:", new ListBox { Width = 380, Height = 140, IntegralHeight = false });
            city.KeyDown += (o, e) =>
            {
                // SuppressKeyPress keeps the Enter key from reaching the text box once the search
                // has started.
                if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Find(); }
            };
            // None stops OK from closing the dialog, since a click on it may only start a search.
            Ok.DialogResult = DialogResult.None;
            Ok.Click += (o, e) =>
            {
                if (found.SelectedItem != null) Pick();
                else Find();
            };
            found.DoubleClick += (o, e) => Pick();
            AcceptButton = null;
            found.KeyDown += (o, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Pick(); } };
            AddButtons();
        }

        private void Find()
        {
            string q = city.Text.Trim();
            // An empty or blank box starts no search.
            if (q.Length == 0) return;
            status.Text = "Searching...";
            Speech.Say("Searching", true);
            Task.Run(() => Weather.Search(q)).ContinueWith(t =>
            {
                // The continuation runs off the UI thread, so a closed dialog is skipped and
                // otherwise the results are posted back with BeginInvoke.
                if (IsDisposed) return;
                BeginInvoke(new Action(() =>
                {
                    found.Items.Clear();
                    // A faulted or cancelled search leaves the list empty and says so.
                    if (t.Status != TaskStatus.RanToCompletion)
                    {
                        status.Text = "The search failed. Check the internet.";
                        Speech.Say(status.Text, true);
                        return;
                    }
                    foreach (var p in t.Result) found.Items.Add(new Item(p));
                    status.Text = t.Result.Count == 0 ? "No place called " + q + " was found." :
                        t.Result.Count + " places found. Choose one and press Enter.";
                    Speech.Say(status.Text, true);
                    if (t.Result.Count > 0) { found.SelectedIndex = 0; found.Focus(); }
                }));
            });
        }

        private void Pick()
        {
            var i = found.SelectedItem as Item;
            if (i == null) return;
            Result = i.P;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Wraps a place so the list shows its Name while Pick still gets the whole Place back.
        /// </summary>
        private sealed class Item
        {
            public readonly Weather.Place P;
            public Item(Weather.Place p) { P = p; }
            public override string ToString() { return P.Name; }
        }
    }
}
