/*
 * Sets per-user registry values under Internet Explorer's FeatureControl keys so that this
 * program's WebBrowser control renders in IE11 mode with GPU rendering off. EnableTrident11 walks
 * a list of executable names and passes each key and value to SetDword. SetDword logs registry
 * errors and does not rethrow them.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace LormeLio
{
    /// <summary>
    /// FEATURE_BROWSER_EMULATION dla WebBrowser/MSHTML.
    /// Kartoteka.exe uruchamia Trident11; GPU rendering wyłączony.
    /// </summary>
    internal static class IeEmulation
    {
        /// <summary>
        /// Both features are written for the running executable's file name and for the fixed name
        /// "Kartoteka.exe". When the process path is null, both entries are "Kartoteka.exe" and the
        /// same values are simply written twice.
        /// </summary>
        public static void EnableTrident11()
        {
            string[] names =
            {
                Path.GetFileName(Environment.ProcessPath ?? "Kartoteka.exe"),
                "Kartoteka.exe",
            };
            foreach (string name in names)
            {
                // Skips a blank entry, such as an empty result from GetFileName, so that no
                // unnamed registry value is written.
                if (string.IsNullOrWhiteSpace(name)) continue;
                SetDword(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION",
                    name,
                    11001);
                SetDword(
                    @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_GPU_RENDERING",
                    name,
                    0);
            }
        }

        /// <summary>
        /// CreateSubKey opens the key under HKEY_CURRENT_USER or creates it. Any failure is logged
        /// with the value name and swallowed, so emulation setup cannot stop the window from
        /// loading.
        /// </summary>
        private static void SetDword(string keyPath, string valueName, int value)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(keyPath);
                key?.SetValue(valueName, value, RegistryValueKind.DWord);
            }
            catch (Exception ex)
            {
                HostLog.Write("ie-emulation " + valueName + " " + ex.Message);
            }
        }
    }
}
