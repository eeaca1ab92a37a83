// Stand-in for the maker's Obrabex.Sdx.Common.SdxUserSettings: the user's tray settings, read from HKCU\Software\Obrabex\Switch on every access.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Win32;

namespace Obrabex.Sdx.Common
{
    public static class SdxUserSettings
    {
        internal const string KeyPath = @"Software\Obrabex\Switch";
        private const string DefaultIntervals = "10,30,60,300";

        /// <summary>DWORD ShowWelcomeScreen, default 1.</summary>
        public static bool ShowWelcomeScreen
        {
            get { return ReadInt("ShowWelcomeScreen", 1) != 0; }
        }

        /// <summary>DWORD DisableAutoSignIn, default 0.</summary>
        public static bool DisableAutoSignIn
        {
            get { return ReadInt("DisableAutoSignIn", 0) != 0; }
        }

        /// <summary>DWORD UseStandardTrayUI, default 0 (the custom popup and tooltip).</summary>
        public static bool UseStandardTrayUI
        {
            get { return ReadInt("UseStandardTrayUI", 0) != 0; }
        }

        /// <summary>String RetryIntervals: comma-separated seconds, default "10,30,60,300".</summary>
        public static TimeSpan[] Intervals
        {
            get
            {
                TimeSpan[] intervals = ParseIntervals(Convert.ToString(ReadValue("RetryIntervals"), CultureInfo.InvariantCulture));
                return intervals.Length > 0 ? intervals : ParseIntervals(DefaultIntervals);
            }
        }

        /// <summary>DWORD MaxUploads, default 2.</summary>
        public static int MaxUploads
        {
            get { return ReadInt("MaxUploads", 2); }
        }

        private static TimeSpan[] ParseIntervals(string text)
        {
            List<TimeSpan> list = new List<TimeSpan>();
            foreach (string part in (text ?? string.Empty).Split(','))
            {
                int seconds;
                if (int.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds) && seconds >= 0)
                    list.Add(TimeSpan.FromSeconds(seconds));
            }
            return list.ToArray();
        }

        /// <summary>
        /// The value under KeyPath, or null when the key or value is missing.
        /// </summary>
        internal static object ReadValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                return key == null ? null : key.GetValue(name);
            }
        }

        /// <summary>
        /// A DWORD (or numeric string) value under KeyPath, or the default when missing or unreadable.
        /// </summary>
        internal static int ReadInt(string name, int defaultValue)
        {
            object value = ReadValue(name);
            if (value is int)
                return (int)value;
            if (value is long)
                return (int)(long)value;
            int parsed;
            if (value is string && int.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                return parsed;
            return defaultValue;
        }
    }
}
