/*
 * A self-sizing row control: a 16x16 zoomed picture at the left and an auto-sized label starting
 * 20 pixels in, which leaves a 4-pixel gap. Callers fill the exposed ImageBox and Information
 * themselves. GrowAndShrink makes the row fit the label's text, and the transparent background
 * lets the tooltip's own background show through.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.SystemTray.Forms
{
    /// <summary>
    /// One row of the tray tooltip: a 16x16 image followed by a line of text.
    /// </summary>
    internal class ToolTipInfoItem : UserControl
    {
        public ToolTipInfoItem()
        {
            ImageBox = new PictureBox
            {
                Size = new Size(16, 16),
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(0, 0),
                Margin = new Padding(0)
            };
            Information = new Label
            {
                AutoSize = true,
                Location = new Point(20, 1),
                Margin = new Padding(0)
            };
            Controls.Add(ImageBox);
            Controls.Add(Information);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            BackColor = Color.Transparent;
        }

        public PictureBox ImageBox { get; private set; }

        public Label Information { get; private set; }
    }
}
