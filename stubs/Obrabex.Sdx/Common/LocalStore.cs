// Stand-in helper (no maker's type): the per-user local folder that the stand-ins keep state in.
using System;
using System.IO;

namespace Obrabex.Sdx.Common
{
    internal static class LocalStore
    {
        /// <summary>
        /// OBRABEX_USERDATA when set, else LocalApplicationData/Obrabex; created on demand and read on every call.
        /// </summary>
        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("OBRABEX_USERDATA");
                if (string.IsNullOrEmpty(folder))
                {
                    folder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrabex");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
