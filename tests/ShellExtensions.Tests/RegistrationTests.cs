using System;
using Microsoft.Win32;
using SEShared;
using TALRORO;
using Xunit;

namespace ShellExtensions.Tests
{
    [Collection("Shell")]
    public class RegistrationTests
    {
        private const string Overlays = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\ShellIconOverlayIdentifiers\";

        private static string Value(RegistryKey root, string path)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key == null ? null : key.GetValue(string.Empty) as string;
            }
        }

        [Fact]
        public void RegisterClass_WritesTheKeysExplorerReads_UnregisterClass_RemovesThem()
        {
            Type[] classes = { typeof(CloudContextMenu), typeof(LockByOther), typeof(LockByOwner), typeof(DropBoxIconOverlay) };
            CloudContextMenu.RegisterClass(classes[0]);
            LockByOther.RegisterClass(classes[1]);
            LockByOwner.RegisterClass(classes[2]);
            DropBoxIconOverlay.RegisterClass(classes[3]);

            string menu = "{09b99534-3b46-45a6-880d-2d5d823fce31}";
            Assert.Equal(menu, Value(Registry.ClassesRoot, @"*\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenuFiles"));
            Assert.Equal(menu, Value(Registry.ClassesRoot, @"Directory\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenuDirectory"));
            Assert.Equal(menu, Value(Registry.ClassesRoot, @"Directory\Background\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenuBackground"));
            Assert.Equal("{0d5e8f2a-8c3e-47b6-ac83-b3b1e94b8d5f}", Value(Registry.LocalMachine, Overlays + "     aTALRORODriveLockByOther"));
            Assert.Equal("{b4b9c5b6-5c92-4d1b-85e6-2f80b72f6e29}", Value(Registry.LocalMachine, Overlays + "     aTALRORODriveLockByOwner"));
            Assert.Equal("{955aa2b4-74da-47f7-9503-77b5b1f2717b}", Value(Registry.LocalMachine, Overlays + "     aTALRORODriveDropBox"));

            CloudContextMenu.UnregisterClass(classes[0]);
            LockByOther.UnregisterClass(classes[1]);
            LockByOwner.UnregisterClass(classes[2]);
            DropBoxIconOverlay.UnregisterClass(classes[3]);

            Assert.Null(Value(Registry.ClassesRoot, @"*\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenuFiles"));
            Assert.Null(Value(Registry.ClassesRoot, @"Directory\Background\shellex\ContextMenuHandlers\TALRORODriveShellExtensionMenuBackground"));
            Assert.Null(Value(Registry.LocalMachine, Overlays + "     aTALRORODriveLockByOther"));
            Assert.Null(Value(Registry.LocalMachine, Overlays + "     aTALRORODriveDropBox"));
        }
    }
}
