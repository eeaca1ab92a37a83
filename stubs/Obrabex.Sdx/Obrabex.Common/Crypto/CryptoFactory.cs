// Stand-in for the maker's Obrabex.Common.Crypto.CryptoFactory: reads the optional crypto provider setting from the registry.
using System.Diagnostics;
using Microsoft.Win32;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Holds the crypto provider named by HKCU\Software\Obrabex\Switch "CryptoProvider" (null when unset).
    /// </summary>
    public static class CryptoFactory
    {
        internal static string ProviderName { get; private set; }

        public static void InitializeFromRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrabex\Switch"))
                {
                    ProviderName = key == null ? null : key.GetValue("CryptoProvider") as string;
                }
            }
            catch (System.Exception ex)
            {
                Trace.WriteLine("[CryptoFactory] registry read failed: " + ex.Message);
                ProviderName = null;
            }
            Trace.WriteLine("[CryptoFactory] provider: " + (ProviderName ?? "(default)"));
        }
    }
}
