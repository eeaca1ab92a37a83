// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.TaskDialog.ObrabexTasks: one-call task messages shown through SdxTaskDialog.
using System.Windows.Forms;
using Obrabex.Sdx.Controls;

namespace Obrabex.Sdx.ControlsLibrary.TaskDialog
{
    public static class ObrabexTasks
    {
        /// <summary>
        /// Shows a task dialog (instruction as the main text, content below) and returns the id of
        /// the button pressed. Called from another thread, it runs on the tray's UI thread.
        /// </summary>
        public static int ShowTaskMessage(TaskDialogIcon icon, string title, string instruction, string content,
            TaskDialogCommonButtons commonButtons, TaskDialogButton[] buttons, object radioButtons,
            bool useCommandLinks, bool showInTaskbar, IWin32Window owner)
        {
            return UiThread.Run(() =>
            {
                var dlg = new SdxTaskDialog(icon, title, content)
                {
                    Instruction = instruction,
                    UseCommandLinks = useCommandLinks,
                    ShowInTaskbar = showInTaskbar
                };
                if (buttons != null)
                {
                    dlg.Buttons.AddRange(buttons);
                }
                if ((commonButtons & TaskDialogCommonButtons.Ok) != 0)
                {
                    dlg.Buttons.Add(new TaskDialogButton((int)DialogResult.OK, "OK"));
                }
                if ((commonButtons & TaskDialogCommonButtons.Cancel) != 0)
                {
                    dlg.Buttons.Add(new TaskDialogButton((int)DialogResult.Cancel, "Cancel"));
                }
                dlg.ShowDialog(owner);
                return dlg.TaskDialogResult;
            });
        }
    }
}
