/*
 * Paints a coloured header strip with optional text across the top of a panel. DisplayRectangle is
 * reduced by the header height and padding so that laid-out children sit below the strip. The
 * colour and text setters repaint, and HeaderHeight also re-runs layout.
 */
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace Obrabex.SystemTray.Forms
{
    internal class HeaderedPanel : Panel
    {
        private Color _headerColor = Color.DarkBlue;
        private Color _headerTextColor = Color.White;
        private int _headerHeight = 25;
        private string _headerText = "This is a test header";

        /// <summary>
        /// The base panel paints first, so the header is drawn over the background.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            DrawHeader(e.Graphics);
        }

        private void DrawHeader(Graphics g)
        {
            // Only draw a header if we have height for it

            if (_headerHeight > 0)
            {
                // The strip spans the whole client width and ignores Padding.
                Rectangle headerRect = new Rectangle(ClientRectangle.X, ClientRectangle.Y, ClientRectangle.Width, _headerHeight);
                using (SolidBrush headerBrush = new SolidBrush(HeaderColor))
                {
                    g.FillRectangle(headerBrush, headerRect);
                }

                // Null or empty text leaves the strip painted without text.
                if (!string.IsNullOrEmpty(HeaderText))
                {
                    using (SolidBrush textBrush = new SolidBrush(HeaderTextColor))
                    {
                        // Text is left-aligned, vertically centred in the strip and uses the
                        // panel's Font.
                        StringFormat sf = new StringFormat();
                        sf.Alignment = StringAlignment.Near;
                        sf.LineAlignment = StringAlignment.Center;
                        g.DrawString(HeaderText, this.Font, textBrush, headerRect, sf);
                        sf.Dispose();
                    }
                }
                DrawEffect(g);
            }
        }

        private void DrawEffect(Graphics g)
        {
        }

        public override Rectangle DisplayRectangle
        {
            get
            {
                Rectangle r = this.ClientRectangle;
                // Example: client 200x100, header 25 and padding 5 on all sides gives (5, 30, 190,
                // 65).
                return new Rectangle(r.X + this.Padding.Left, r.Y + _headerHeight + this.Padding.Top, r.Width - this.Padding.Size.Width, r.Height - _headerHeight - this.Padding.Size.Height);
            }
        }

        [Description("Set the color of the header")]
        [Category("Appearance")]
        public Color HeaderColor
        {
            get
            {
                return _headerColor;
            }
            set
            {
                // Colour and text changes only repaint, since they do not move children.
                _headerColor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// The default matches the field initializer.
        /// </summary>
        [DefaultValue(25)]
        [Description("Set the height of the header section")]
        [Category("Appearance")]
        public int HeaderHeight
        {
            get
            {
                return _headerHeight;
            }
            set
            {
                // Children are laid out again, so DisplayRectangle takes the new height at once.
                if (_headerHeight != value)
                {
                    _headerHeight = value;
                    this.Invalidate();
                    this.PerformLayout();
                }
            }
        }

        [Category("Data")]
        [Description("Sets the text to display in the header section")]
        public string HeaderText
        {
            get
            {
                return _headerText;
            }
            set
            {
                _headerText = value;
                this.Invalidate();
            }
        }

        [Description("Sets the foreground color of the header text")]
        [Category("Appearance")]
        public Color HeaderTextColor
        {
            get
            {
                return _headerTextColor;
            }
            set
            {
                _headerTextColor = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// The same rectangle that DrawHeader builds inline.
        /// </summary>
        private Rectangle HeaderRectangle
        {
            get
            {
                Rectangle r = this.ClientRectangle;
                return new Rectangle(r.X, r.Y, r.Width, _headerHeight);
            }
        }
    }
}
