// Stand-in for the maker's Obrabex.Sdx.Controls.TaskbarManager: the Windows 7 taskbar integration, which has no platform here.
namespace Obrabex.Sdx.Controls
{
    public class TaskbarManager
    {
        private static readonly TaskbarManager _instance = new TaskbarManager();

        /// <summary>
        /// False: there is no Windows taskbar under Mono/X11.
        /// </summary>
        public static bool IsPlatformSupported
        {
            get { return false; }
        }

        public static TaskbarManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The id that groups the program's windows on the taskbar; only kept here.
        /// </summary>
        public string ApplicationId { get; set; }
    }
}
