using System.Drawing;
using System.Windows.Forms;

namespace XenoniumBrowser
{
    /// <summary>
    /// Colours of the context menu in the dark theme. Without it the professional renderer
    /// paints its light defaults over the dark menu: the drop-down, its image margin and borders
    /// take Form1's dark panel colour, and a hovered or pressed item the URL bar's lighter grey.
    /// </summary>
    public class DarkColorTable : ProfessionalColorTable
    {
        private static readonly Color panel = Color.FromArgb(45, 45, 45);
        private static readonly Color highlight = Color.FromArgb(60, 60, 60);

        public override Color ToolStripDropDownBackground => panel;
        public override Color ImageMarginGradientBegin => panel;
        public override Color ImageMarginGradientMiddle => panel;
        public override Color ImageMarginGradientEnd => panel;
        public override Color MenuBorder => panel;
        public override Color MenuItemBorder => highlight;
        public override Color MenuItemSelected => highlight;
        public override Color MenuItemSelectedGradientBegin => highlight;
        public override Color MenuItemSelectedGradientEnd => highlight;
        public override Color MenuItemPressedGradientBegin => highlight;
        public override Color MenuItemPressedGradientEnd => highlight;
    }
}
