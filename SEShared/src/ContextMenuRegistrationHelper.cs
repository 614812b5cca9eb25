/*
 * Writes and removes the registry entries that make Explorer load a context menu handler for
 * files, folders or folder backgrounds. Each public method passes the file class key name ("*",
 * "Directory" or "Directory\Background") to the shared Register or Unregister. Those build the
 * handler key path with HandlerKeyPath. Register writes two entries: the CLSID under the class,
 * and the approval under HKLM.
 */
using System;
using Microsoft.Win32;

namespace SEShared
{
    /// <summary>
    /// Writes and removes the keys Explorer reads to find a context menu handler:
    /// HKCR\{*|Directory|Directory\Background}\shellex\ContextMenuHandlers\{handlerName} = {CLSID},
    /// and the handler's name under the approved shell extensions.
    /// </summary>
    public static class ContextMenuRegistrationHelper
    {
        /// <summary>
        /// The approved list is one HKLM key shared by every class and every handler, with one
        /// value per CLSID.
        /// </summary>
        private const string ApprovedKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved";

        public static void RegisterForFiles(string handlerName, Guid clsid, string name)
        {
            Register("*", handlerName, clsid, name);
        }

        public static void RegisterForDirectory(string handlerName, Guid clsid, string name)
        {
            Register("Directory", handlerName, clsid, name);
        }

        public static void RegisterForDirectoryBackground(string handlerName, Guid clsid, string name)
        {
            Register(@"Directory\Background", handlerName, clsid, name);
        }

        public static void UnregisterForFiles(string handlerName, Guid clsid)
        {
            Unregister("*", handlerName, clsid);
        }

        public static void UnregisterForDirectory(string handlerName, Guid clsid)
        {
            Unregister("Directory", handlerName, clsid);
        }

        public static void UnregisterForDirectoryBackground(string handlerName, Guid clsid)
        {
            Unregister(@"Directory\Background", handlerName, clsid);
        }

        /// <summary>
        /// Builds a path relative to HKCR. For example, ("Directory\Background", "MyMenu") gives
        /// "Directory\Background\shellex\ContextMenuHandlers\MyMenu".
        /// </summary>
        public static string HandlerKeyPath(string fileClass, string handlerName)
        {
            return fileClass + @"\shellex\ContextMenuHandlers\" + handlerName;
        }

        private static void Register(string fileClass, string handlerName, Guid clsid, string name)
        {
            // CreateSubKey opens the key if it already exists, so registering again rewrites the
            // same value instead of failing.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(HandlerKeyPath(fileClass, handlerName)))
            {
                // The default value holds the CLSID in braces format ("B"), for example
                // {0c6c4200-...}.
                key.SetValue(string.Empty, clsid.ToString("B"));
            }
            using (RegistryKey approved = Registry.LocalMachine.CreateSubKey(ApprovedKeyPath))
            {
                // The approval value is named by the same braced CLSID and holds the display name,
                // so registering for several classes rewrites one value.
                approved.SetValue(clsid.ToString("B"), name);
            }
        }

        private static void Unregister(string fileClass, string handlerName, Guid clsid)
        {
            // Passing false means a missing key is not an error, so unregistering twice does not
            // throw.
            Registry.ClassesRoot.DeleteSubKeyTree(HandlerKeyPath(fileClass, handlerName), false);
            // OpenSubKey returns null when the approved key is absent. The null check then skips
            // the delete.
            using (RegistryKey approved = Registry.LocalMachine.OpenSubKey(ApprovedKeyPath, true))
            {
                if (approved != null)
                {
                    // This removes the approval for the CLSID as a whole, even if other classes
                    // still point to that handler.
                    approved.DeleteValue(clsid.ToString("B"), false);
                }
            }
        }
    }
}
