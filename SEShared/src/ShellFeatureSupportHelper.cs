using System;
using Microsoft.Win32;

namespace SEShared
{
    /// <summary>
    /// Tells the menu and the overlays whether the user has the shell extension switched on:
    /// value EnableShellExtension under HKCU\SOFTWARE\WellaNo\CloudDrive, on unless it is 0 or false.
    /// </summary>
    public static class ShellFeatureSupportHelper
    {
        public const string SettingsKeyPath = @"SOFTWARE\WellaNo\CloudDrive";
        public const string EnableValueName = "EnableShellExtension";

        public static bool IsShellExtensionEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsKeyPath))
            {
                object value = key == null ? null : key.GetValue(EnableValueName);
                if (value == null)
                {
                    return true;
                }
                string text = value.ToString().Trim();
                return !(text == "0" || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
