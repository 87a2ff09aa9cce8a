/*
 * Shows a news text in a SimpleDialog as a read-only, scrollable box with one Close button that
 * answers both Enter and Escape. Line endings are turned into CRLF because a multiline TextBox
 * breaks lines only on CRLF, and turning each CRLF into LF first keeps existing pairs from being
 * doubled.
 */
using System.Windows.Forms;

namespace RadioGo
{
    // Small dialog that shows a news text plus a Close button.
    internal class NewsDialog : SimpleDialog
    {
        public NewsDialog(string text) : base("News from PriraRa")
        {
            TextBox box = Add(null, new TextBox
            {
                Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Multiline = true,
                ReadOnly = true,
                Width = 420,
                Height = 150,
                ScrollBars = ScrollBars.Vertical,
                AccessibleName = "News from PriraRa",
                TabStop = true
            });

            Button close = new Button
            {
                Text = "Close",
                DialogResult = DialogResult.OK,
                AutoSize = true,
                Margin = new Padding(3, 12, 3, 3)
            };
            Panel.Controls.Add(close);
            AcceptButton = close;
            CancelButton = close;

            Shown += (o, e) =>
            {
                box.Focus();
                // Select(0, 0) puts the caret at the very start with nothing selected, so reading
                // begins at the top of the text.
                box.Select(0, 0);
            };
        }
    }
}
