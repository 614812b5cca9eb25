/*
 * Writes and removes the two HKLM entries behind an icon overlay handler. RegisterOverlay first
 * writes the CLSID as the default value of a key named after the overlay, then adds the approval
 * value. UnregisterOverlay removes both and tolerates either one being absent.
 */
using System;
using Microsoft.Win32;

namespace SEShared
{
    /// <summary>
    /// Writes and removes the key Explorer reads to find an icon overlay handler:
    /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\{overlayName}
    /// = {CLSID}, and the handler's name under the approved shell extensions.
    /// </summary>
    public static class IconOverlayRegistrationHelper
    {
        /// <summary>
        /// This is public so other code can read the same list of overlay keys that this class
        /// writes.
        /// </summary>
        public const string OverlayIdentifiersKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers";
        private const string ApprovedKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        public static void RegisterOverlay(string overlayName, Guid clsid, string name)
        {
            // The overlay name becomes a key name directly, so two overlays with the same name
            // overwrite each other.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(OverlayIdentifiersKeyPath + @"\" + overlayName))
            {
                key.SetValue(string.Empty, clsid.ToString("B"));
            }
            using (RegistryKey approved = Registry.LocalMachine.CreateSubKey(ApprovedKeyPath))
            {
                approved.SetValue(clsid.ToString("B"), name);
            }
        }

        public static void UnregisterOverlay(string overlayName, Guid clsid)
        {
            // The false argument means a missing overlay key does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(OverlayIdentifiersKeyPath + @"\" + overlayName, false);
            // Opened writable; returns null when no approved key exists, and then nothing is
            // deleted.
            using (RegistryKey approved = Registry.LocalMachine.OpenSubKey(ApprovedKeyPath, true))
            {
                if (approved != null)
                {
                    approved.DeleteValue(clsid.ToString("B"), false);
                }
            }
        }
    }
}
