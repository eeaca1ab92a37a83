/*
 * Passes a ProfessionalColorTable subclass to the standard professional renderer, so only the
 * listed colours change. These are a white drop-down, a flat pale blue-grey image margin (its
 * three gradient stops are equal, so no gradient shows), a grey border, a steel-blue item border
 * and a light blue selection. Every colour not overridden falls back to the base table, and
 * corners are drawn square.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.SystemTray.Forms
{
    /// <summary>
    /// Renders the standard tray context menu in the tray's plain white and steel-blue colours.
    /// </summary>
    internal class TrayMenuStripRenderer : ToolStripProfessionalRenderer
    {
        public TrayMenuStripRenderer()
            : base(new TrayColorTable())
        {
            RoundedEdges = false;
        }

        private class TrayColorTable : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Color.White; } }
            public override Color ImageMarginGradientBegin { get { return Color.FromArgb(240, 244, 248); } }
            public override Color ImageMarginGradientMiddle { get { return Color.FromArgb(240, 244, 248); } }
            public override Color ImageMarginGradientEnd { get { return Color.FromArgb(240, 244, 248); } }
            public override Color MenuBorder { get { return Color.Gray; } }
            public override Color MenuItemBorder { get { return Color.SteelBlue; } }
            public override Color MenuItemSelected { get { return Color.FromArgb(220, 232, 244); } }
            public override Color SeparatorDark { get { return Color.Silver; } }
        }
    }
}
