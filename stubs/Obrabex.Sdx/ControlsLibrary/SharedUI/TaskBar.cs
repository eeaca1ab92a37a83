// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.SharedUI.TaskBar: which screen edge the taskbar occupies.
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.Sdx.ControlsLibrary.SharedUI
{
    public class TaskBar
    {
        public enum BARPOS
        {
            Right,
            Bottom,
            Top,
            Left
        }

        /// <summary>
        /// The edge of the screen (the primary one unless named) where its working area is smaller than its bounds;
        /// Bottom when they are equal.
        /// </summary>
        public static BARPOS GetTaskBarPosition()
        {
            return GetTaskBarPosition(Screen.PrimaryScreen);
        }

        internal static BARPOS GetTaskBarPosition(Screen screen)
        {
            Rectangle wa = screen.WorkingArea, b = screen.Bounds;
            if (wa.Top > b.Top)
            {
                return BARPOS.Top;
            }
            if (wa.Left > b.Left)
            {
                return BARPOS.Left;
            }
            if (wa.Right < b.Right)
            {
                return BARPOS.Right;
            }
            return BARPOS.Bottom;
        }
    }
}
