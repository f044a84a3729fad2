/*
 * Supplies flat WinForms tool strip and status strip renderers in a dark or light palette chosen
 * by a bool at construction. Both renderers pass a FluentColorTable built with the same flag to
 * ToolStripProfessionalRenderer, which reads its menu, drop-down and margin colors from it. Both
 * renderers also suppress the strip border. The tool strip renderer paints hovered or pressed
 * buttons itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Project_Veldevex.UI
{
    public class FluentToolStripRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Kept because button painting picks its colors directly instead of reading them from the
        /// color table.
        /// </summary>
        private readonly bool _dark;

        public FluentToolStripRenderer(bool dark) : base(new FluentColorTable(dark))
        {
            _dark = dark;
        }

        /// <summary>
        /// Drawing nothing here removes the border the base renderer would draw.
        /// </summary>
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // No border (Fluent style)
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.Item is ToolStripButton button)
            {
                var rect = new Rectangle(Point.Empty, button.Size);

                // A button that is neither selected nor pressed gets nothing painted here.
                if (button.Selected || button.Pressed)
                {
                    using (var brush = new SolidBrush(_dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(0xE6, 0xE6, 0xE6)))
                    {
                        e.Graphics.FillRectangle(brush, rect);
                    }

                    using (var pen = new Pen(_dark ? Color.FromArgb(100, 100, 100) : Color.FromArgb(0xC8, 0xC8, 0xC8)))
                    {
                        // One is subtracted because DrawRectangle includes the far edge; a 40 by
                        // 24 button is outlined from 0,0 to 39,23, inside its bounds.
                        e.Graphics.DrawRectangle(pen, new Rectangle(rect.X, rect.Y, rect.Width - 1, rect.Height - 1));
                    }
                }
            }
            else
            {
                base.OnRenderButtonBackground(e);
            }
        }
    }

    public class FluentStatusStripRenderer : ToolStripProfessionalRenderer
    {
        public FluentStatusStripRenderer(bool dark) : base(new FluentColorTable(dark))
        {
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // No border (Fluent style)
        }
    }

    /// <summary>
    /// The selected and pressed menu colors match the button fill above, 62,62,62 when dark and
    /// 230,230,230 when light, so menus and buttons highlight alike.
    /// </summary>
    public class FluentColorTable : ProfessionalColorTable
    {
        private readonly bool _dark;

        public FluentColorTable(bool dark)
        {
            _dark = dark;
        }

        public override Color ToolStripBorder => Color.Transparent;
        public override Color ToolStripDropDownBackground => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(250, 250, 250);
        public override Color MenuBorder => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(230, 230, 230);
        public override Color MenuItemBorder => Color.Transparent;
        public override Color MenuItemSelected => _dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
        /// <summary>
        /// Begin and end are equal, so items are filled flat rather than with a gradient.
        /// </summary>
        public override Color MenuItemPressedGradientBegin => _dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
        public override Color MenuItemPressedGradientEnd => _dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
        public override Color MenuItemSelectedGradientBegin => _dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
        public override Color MenuItemSelectedGradientEnd => _dark ? Color.FromArgb(62, 62, 62) : Color.FromArgb(230, 230, 230);
        public override Color ImageMarginGradientBegin => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(250, 250, 250);
        public override Color ImageMarginGradientEnd => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(250, 250, 250);
        public override Color ImageMarginGradientMiddle => _dark ? Color.FromArgb(45, 45, 45) : Color.FromArgb(250, 250, 250);
    }
}
