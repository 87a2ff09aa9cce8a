/*
 * Base for dialogs that stack labelled fields top to bottom in one auto-sizing panel, with OK and
 * Cancel buttons that close the dialog with their result. Subclasses call Add for each field in
 * reading order and then AddButtons, so the buttons come last in both layout and tab order. The
 * theme is applied when the form loads.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>
    /// A small dialog DSL: every field gets a label and is added in order, so the tab order is the
    /// reading order.
    /// </summary>
    internal class SimpleDialog : Form
    {
        protected readonly FlowLayoutPanel Panel;
        protected readonly Button Ok, Cancel;

        public SimpleDialog(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Font = new Font("Segoe UI", 10);
            Panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(12), WrapContents = false,
                Dock = DockStyle.Fill };
            Controls.Add(Panel);
            Ok = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true };
            Cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            // Enter triggers OK and Escape triggers Cancel; their DialogResult values close the
            // form when shown with ShowDialog.
            AcceptButton = Ok; CancelButton = Cancel;
        }

        protected T Add<T>(string label, T control) where T : Control
        {
            if (label != null)
                Panel.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 8, 3, 0) });
            // The screen-reader name comes from the label without a trailing colon or mnemonic
            // ampersands, so "&Name:" becomes "Name"; with no label the control keeps its own
            // name.
            control.AccessibleName = label == null ? control.AccessibleName : label.TrimEnd(':').Replace("&", "");
            if (control is TextBox || control is ComboBox) control.Width = 380;
            Panel.Controls.Add(control);
            return control;
        }

        protected override void OnLoad(EventArgs e)
        {
            // The theme is applied before the base raises Load, so Load handlers already see
            // themed controls.
            Theme.Apply(this);
            base.OnLoad(e);
        }

        /// <summary>
        /// Call after all fields are added, since controls flow in the order they are added.
        /// </summary>
        protected void AddButtons()
        {
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 12, 0, 0) };
            row.Controls.Add(Ok);
            row.Controls.Add(Cancel);
            Panel.Controls.Add(row);
        }
    }
}
