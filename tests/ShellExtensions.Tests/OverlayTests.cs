/*
 * Checks the three shell icon overlays against the shared ShellFixture's six prepared items and
 * its registry switch. Shown asks an overlay about each entry of Paths and keeps those it claims,
 * which gives the set of items that carry that overlay. The disabling test switches the feature
 * off and always switches it back in a finally block, because every class in the "Shell"
 * collection shares the same fixture. The last test also calls GetOverlayInfo and GetPriority
 * through raw unmanaged memory, as the shell would.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SEShared;
using TALRORO;
using Xunit;

namespace ShellExtensions.Tests
{
    [Collection("Shell")]
    public class OverlayTests
    {
        /// <summary>
        /// Shown keeps this order, so each expected array below must list paths in the same order.
        /// Free.txt has no lock row, Shared is a shared folder and Inbox is the drop-box folder.
        /// </summary>
        private static readonly string[] Paths = { @"A:\Work\Free.txt", @"A:\Work\Mine.txt", @"A:\Work\Forced.txt", @"A:\Work\Other.txt", @"A:\Work\Shared", @"A:\Work\Inbox" };
        private readonly ShellFixture fixture;

        public OverlayTests(ShellFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// IsMemberOf returning 0 (S_OK) means the overlay applies to that path. Where keeps the
        /// order of Paths.
        /// </summary>
        private static string[] Shown(IShellIconOverlayIdentifier overlay)
        {
            return Paths.Where(p => overlay.IsMemberOf(p, 0) == 0).ToArray();
        }

        [Fact]
        public void EachOverlay_ShowsExactlyForItsCase()
        {
            // The lock rows decide these sets by LockBy and not by LockOwner. Forced.txt is owned
            // by Me but locked by another user, so it shows the other-user overlay. Mine.txt,
            // locked by Me, is the only item with the owner overlay.
            Assert.Equal(new[] { @"A:\Work\Forced.txt", @"A:\Work\Other.txt" }, Shown(new LockByOther()));
            Assert.Equal(new[] { @"A:\Work\Mine.txt" }, Shown(new LockByOwner()));
            Assert.Equal(new[] { @"A:\Work\Inbox" }, Shown(new DropBoxIconOverlay()));
        }

        [Fact]
        public void NoOverlay_WhenDisabled()
        {
            // The finally block restores the setting even when an assertion fails. Without it,
            // every later test sharing the fixture would see no overlays.
            try
            {
                fixture.SetEnabled(false);
                Assert.Empty(Shown(new LockByOther()));
                Assert.Empty(Shown(new LockByOwner()));
            }
            finally
            {
                fixture.SetEnabled(true);
            }
        }

        [Fact]
        public void GetOverlayInfo_WritesTheIconFile_AndFailsWhenTheBufferIsTooShort()
        {
            IShellIconOverlayIdentifier[] overlays = { new LockByOther(), new LockByOwner(), new DropBoxIconOverlay() };
            // 520 bytes holds 260 UTF-16 characters, which matches the 260-character size passed
            // to GetOverlayInfo below.
            IntPtr buffer = Marshal.AllocHGlobal(520);
            try
            {
                foreach (IShellIconOverlayIdentifier overlay in overlays)
                {
                    int index, priority;
                    uint flags;
                    Assert.Equal(0, overlay.GetOverlayInfo(buffer, 260, out index, out flags));
                    // The buffer must hold a null-terminated path to an icon file that exists on
                    // disk.
                    Assert.True(File.Exists(Marshal.PtrToStringUni(buffer)));
                    // A flags value of 1 says that only the icon file field was filled in.
                    Assert.Equal(1u, flags);
                    // A size of 5 characters is too short for any icon path here, so the call must
                    // return the general failure HRESULT rather than write a truncated path.
                    Assert.Equal(unchecked((int)0x80004005), overlay.GetOverlayInfo(buffer, 5, out index, out flags));
                    Assert.Equal(0, overlay.GetPriority(out priority));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
