/*
 * Places a panel's visible children in one horizontal row centred in its display rectangle,
 * optionally centring each child vertically. CenterAlignPanel supplies the engine and lays out
 * again when VerticalAlignment changes. The engine first sizes auto-size children to their
 * preferred size and sums the row width, then places the children left to right.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using Obrabex.Sdx.Controls;

namespace Obrabex.SystemTray.Forms
{
    internal class CenterAlignPanel : Panel
    {
        public override LayoutEngine LayoutEngine
        {
            get
            {
                // A new engine is returned on each access; it keeps no state, so every instance
                // lays out the same way.
                return new CenterAlignPanelHorizontalLayoutEngine();
            }
        }

        private VerticalAlignment _verticalAlignment;
        [System.ComponentModel.Category("Appearance")]
        public VerticalAlignment VerticalAlignment 
        {
            get
            { 
                return _verticalAlignment;
            }
            set
            {
                // Layout is redone only when the value actually changes.
                if (_verticalAlignment != value)
                {
                    _verticalAlignment = value;
                    PerformLayout();
                }
            }
        }
    }

    internal class CenterAlignPanelHorizontalLayoutEngine : LayoutEngine
    {
        public override void InitLayout(object child, BoundsSpecified specified)
        {
            base.InitLayout(child, specified);
        }

        /// <summary>
        /// Example: with client width 300 and visible children totalling 100 including margins, x
        /// starts at 150 - 50 = 100 past the client's left edge. If the row is not narrower than the
        /// client area, it starts at the left edge.
        /// </summary>
        public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
        {
            // Works only with a CenterAlignPanel; any other container gives null here and the next
            // line throws.
            CenterAlignPanel panel = container as CenterAlignPanel;

            Rectangle client = panel.DisplayRectangle;

            Size row = Size.Empty;
            foreach (Control c in panel.Controls)
            {
                if (!c.Visible)
                {
                    continue;
                }
                if (c.AutoSize)
                {
                    c.Size = c.GetPreferredSize(Size.Empty);
                }
                // Margin.Size.Width is the left and right margins added together.
                row.Width += c.Width + c.Margin.Size.Width;
            }

            int x = client.X;

            if (row.Width < client.Width)
            {
                x = client.X + client.Width / 2 - row.Width / 2;
            }

            int y = client.Y;
            foreach (Control c in panel.Controls)
            {
                if (!c.Visible)
                {
                    continue;
                }

                int top = y;
                // Any value other than Middle puts every child at the top of the client area,
                // because y never advances.
                if (panel.VerticalAlignment == VerticalAlignment.Middle)
                {
                    // Example: client Y 0 and height 40, child height 20 and top margin 4 gives 20
                    // - 12 = 8.
                    top = client.Y + (client.Height / 2) - ((c.Height + c.Margin.Top) / 2);
                }

                c.Location = new Point(x, top);
                x += c.Width + c.Margin.Size.Width;
            }
            // False tells the parent that it does not need another layout pass.
            return false;
        }
    }
}
