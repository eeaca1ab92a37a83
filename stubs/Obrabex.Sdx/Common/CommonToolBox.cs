// Stand-in for the maker's Obrabex.Sdx.Common.CommonToolBox: HTML tag stripping and the pending browser add-in uninstall step.
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obrabex.Sdx.Common
{
    public static class CommonToolBox
    {
        private static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Removes HTML tags and decodes entities ("&lt;b&gt;A &amp;amp; B&lt;/b&gt;" gives "A &amp; B").
        /// </summary>
        public static string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html))
                return html;
            return WebUtility.HtmlDecode(Tags.Replace(html, string.Empty));
        }

        /// <summary>
        /// When DWORD BrowserUninstallPending is 1 under HKCU\Software\Obrabex\Switch, removes the
        /// browser add-in registration (the BrowserAddin subkey) and clears the flag.
        /// </summary>
        public static void SwitchBrowserUninstall()
        {
            if (SdxUserSettings.ReadInt("BrowserUninstallPending", 0) != 1)
                return;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SdxUserSettings.KeyPath, true))
            {
                if (key == null)
                    return;
                key.DeleteSubKeyTree("BrowserAddin", false);
                key.DeleteValue("BrowserUninstallPending", false);
            }
            Trace.WriteLine("[CommonToolBox] browser add-in registration removed");
        }
    }
}
