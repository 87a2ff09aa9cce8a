using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>The PriraRa colours, and the drawing of the lists and tabs in them.</summary>
    internal static class Theme
    {
        public static readonly Color Navy = Color.FromArgb(12, 35, 64);
        public static readonly Color White = Color.White;
        public static readonly Color Cyan = Color.FromArgb(94, 214, 236);
        public static readonly Color Surface = Color.FromArgb(230, 236, 244);
        public static readonly Color SubText = Color.FromArgb(70, 82, 102);
        public static readonly Color Back = Color.FromArgb(247, 249, 252);
        private static readonly Color Ink = Color.FromArgb(20, 27, 40);

        /// <summary>
        /// Themes a control and everything in it. A control tagged "brand" keeps the colours it
        /// was given, and so does what it holds.
        /// </summary>
        public static void Apply(Control c)
        {
            if ("brand".Equals(c.Tag)) return;
            var button = c as Button;
            if (button != null)
            {
                button.FlatStyle = FlatStyle.Flat;
                button.FlatAppearance.BorderColor = Navy;
                button.BackColor = Navy;
                button.ForeColor = White;
            }
            else if (c is TextBoxBase || c is ListBox || c is ComboBox || c is NumericUpDown)
            {
                c.BackColor = White;
                c.ForeColor = Ink;
            }
            else
            {
                c.BackColor = Back;
                c.ForeColor = Ink;
            }
            foreach (Control child in c.Controls) Apply(child);
        }

        /// <summary>An image shipped beside RadioGo.exe, or null when it is missing or broken.</summary>
        public static Image Picture(string name)
        {
            try
            {
                string file = Path.Combine(Storage.AppDir, name);
                return File.Exists(file) ? Image.FromFile(file) : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Draws one row of an owner-drawn list: the selected row is navy while the list has
        /// focus, and outlined on the surface colour without it.
        /// </summary>
        public static void DrawListItem(object sender, DrawItemEventArgs e)
        {
            var list = (ListBox)sender;
            if (e.Index < 0 || e.Index >= list.Items.Count) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            bool focused = selected && list.Focused;
            using (var back = new SolidBrush(focused ? Navy : selected ? Surface : White))
                e.Graphics.FillRectangle(back, e.Bounds);
            if (selected && !focused)
                using (var pen = new Pen(Navy))
                    e.Graphics.DrawRectangle(pen, e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1);
            var text = new Rectangle(e.Bounds.X + 12, e.Bounds.Y, e.Bounds.Width - 14, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, list.Items[e.Index].ToString(), e.Font, text, focused ? White : Ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>The tabs of the main window, drawn in the theme's colours.</summary>
    internal sealed class ThemedTabs : TabControl
    {
        public ThemedTabs()
        {
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
            ItemSize = new Size(120, 34);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = e.Index == SelectedIndex;
            using (var back = new SolidBrush(selected ? Theme.Navy : Theme.Surface))
                e.Graphics.FillRectangle(back, e.Bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, selected ? Theme.White : Theme.Navy,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            base.OnDrawItem(e);
        }
    }
}
