using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Obrabex.SystemTray.Properties
{
    /// <summary>
    /// Strongly typed access to Properties/Resources.resx (written by hand, in the shape of the
    /// generated class).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;
        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("Obrabex.SystemTray.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string signinFailedWebException
        {
            get { return ResourceManager.GetString("signinFailedWebException", resourceCulture); }
        }

        internal static string loginOfflineMessage
        {
            get { return ResourceManager.GetString("loginOfflineMessage", resourceCulture); }
        }

        internal static string loginSuccessMessage
        {
            get { return ResourceManager.GetString("loginSuccessMessage", resourceCulture); }
        }

        internal static string PendingRequestsNotification
        {
            get { return ResourceManager.GetString("PendingRequestsNotification", resourceCulture); }
        }

        internal static string AboutProductName
        {
            get { return ResourceManager.GetString("AboutProductName", resourceCulture); }
        }

        internal static Bitmap package_new
        {
            get { return (Bitmap)ResourceManager.GetObject("package_new", resourceCulture); }
        }

        internal static Bitmap package_view
        {
            get { return (Bitmap)ResourceManager.GetObject("package_view", resourceCulture); }
        }

        internal static Bitmap gears_preferences
        {
            get { return (Bitmap)ResourceManager.GetObject("gears_preferences", resourceCulture); }
        }

        internal static Bitmap user1_into
        {
            get { return (Bitmap)ResourceManager.GetObject("user1_into", resourceCulture); }
        }

        internal static Bitmap user1_new
        {
            get { return (Bitmap)ResourceManager.GetObject("user1_new", resourceCulture); }
        }

        internal static Bitmap about
        {
            get { return (Bitmap)ResourceManager.GetObject("about", resourceCulture); }
        }

        internal static Bitmap server_warning
        {
            get { return (Bitmap)ResourceManager.GetObject("server_warning", resourceCulture); }
        }

        internal static Bitmap user1_time
        {
            get { return (Bitmap)ResourceManager.GetObject("user1_time", resourceCulture); }
        }

        internal static Bitmap SignedIn
        {
            get { return (Bitmap)ResourceManager.GetObject("SignedIn", resourceCulture); }
        }

        internal static Bitmap SignedOut
        {
            get { return (Bitmap)ResourceManager.GetObject("SignedOut", resourceCulture); }
        }

        internal static Bitmap warning_overlay
        {
            get { return (Bitmap)ResourceManager.GetObject("warning_overlay", resourceCulture); }
        }

        internal static Bitmap SpinningTrayStrip
        {
            get { return (Bitmap)ResourceManager.GetObject("SpinningTrayStrip", resourceCulture); }
        }
    }
}
