/*
 * Checks the Explorer context menus that CloudContextMenu builds for file, folder and background
 * clicks, on paths whose state comes from the shared ShellFixture. Open builds a menu the way a
 * right-click does, and Leaves flattens its submenus. Texts turns the leaves into strings that
 * carry their enabled state. Click invokes one entry by its text and returns the command the
 * fixture recorded, a numeric code followed by '|'-separated data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SEShared;
using TALRORO;
using Xunit;
using static ShellExtensions.Tests.ShellFixture;

namespace ShellExtensions.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Shell" collection the same ShellFixture and runs them one at
    /// a time, so state changed in one test is seen by the next.
    /// </summary>
    [Collection("Shell")]
    public class ContextMenuTests
    {
        private const string Free = @"A:\Work\Free.txt";
        private const string Work = @"A:\Work";
        private const string Shared = @"A:\Work\Shared";
        private readonly ShellFixture fixture;

        public ContextMenuTests(ShellFixture fixture)
        {
            this.fixture = fixture;
        }

        // A right-click as Explorer makes it: a new handler, its selection, QueryContextMenu.
        private static CloudContextMenu Open(string folder, params string[] selection)
        {
            CloudContextMenu menu = new CloudContextMenu();
            // A background click passes the folder and no selection, while an item click passes
            // null and the selected paths; QueryContextMenu is then called with a null menu
            // handle.
            menu.Initialize(folder, selection);
            ((IContextMenu)menu).QueryContextMenu(IntPtr.Zero, 0, 1, 0x7FFF, 0);
            return menu;
        }

        private static IEnumerable<NativeMenuItem> Leaves(IEnumerable<NativeMenuItem> items)
        {
            // Walks depth-first and keeps menu order; submenu headers themselves are dropped, so
            // only leaf entries are compared.
            return items.SelectMany(i => i.IsLeaf ? new[] { i } : Leaves(i.Children));
        }

        private static List<string> Texts(string folder, params string[] selection)
        {
            // Marking disabled entries in the text lets a single list comparison check presence,
            // order and enabled state together.
            return Leaves(Open(folder, selection).MenuItems).Select(i => i.Enabled ? i.Text : i.Text + " (disabled)").ToList();
        }

        private string Click(string text, string folder, params string[] selection)
        {
            CloudContextMenu menu = Open(folder, selection);
            // Single fails the test if the text is missing or appears twice, and InvokeCommand
            // must report success before the fixture's next recorded command is read.
            Assert.True(menu.InvokeCommand(Leaves(menu.MenuItems).Single(i => i.Text == text).CommandIndex));
            return fixture.NextCommand();
        }

        /// <summary>
        /// These four entries end each file and folder menu that is compared in full here, but the
        /// background menu does not get them.
        /// </summary>
        private static readonly string[] Tools = { T("ShellMenuManageShares"), T("ShellMenuManagePublishes"), T("ShellMenuManageFileDropBoxes"), T("ShellMenuManageLockedFiles") };

        [Fact]
        public void FileMenu_OffersTheActionOfItsLockState_ForceUnlockOnlyForTheOwner()
        {
            Assert.Equal(new[] { T("BtnRename"), T("CopyShareLinkWindowTitle"), T("ShellMenuLock"), T("ShellMenuFastPreview") }.Concat(Tools), Texts(null, Free));
            Assert.Equal("1|" + Free, Click(T("ShellMenuLock"), null, Free));
            // The unlock command carries the owner name after the path.
            Assert.Equal(@"2|A:\Work\Mine.txt|me", Click(T("ShellMenuUnlock"), null, @"A:\Work\Mine.txt"));
            Assert.Equal(@"3|A:\Work\Forced.txt|bob", Click(T("ShellMenuForceUnlock", "bob"), null, @"A:\Work\Forced.txt"));
            List<string> other = Texts(null, @"A:\Work\Other.txt");
            // A file locked by another user shows who holds it as a disabled entry and offers no
            // force unlock.
            Assert.Contains(T("ShellMenuLockedBy", "bob") + " (disabled)", other);
            Assert.DoesNotContain(T("ShellMenuForceUnlock", "bob"), other);
        }

        [Fact]
        public void FileMenu_EachClickSendsItsCommandAndData()
        {
            Assert.Equal("22|" + Free, Click(T("BtnRename"), null, Free));
            // under Mono "A:" is no root but a segment (its ':' mapped), and the segments are joined with '/'
            Assert.Equal("15|0|7|1004|A_-ColN/Work/Free.txt", Click(T("CopyShareLinkWindowTitle"), null, Free));
            Assert.Equal("23|" + Free, Click(T("ShellMenuFastPreview"), null, Free));
            Assert.Equal("7|" + Free, Click(Tools[0], null, Free));
            Assert.Equal("8|" + Free, Click(Tools[1], null, Free));
            Assert.Equal("20|" + Free, Click(Tools[2], null, Free));
            Assert.Equal("4|" + Free, Click(Tools[3], null, Free));
        }

        [Fact]
        public void SharedFolderMenu_EditsItsShareAndPublish()
        {
            Assert.Equal(new[] { T("BtnRename"), T("CopyShareLinkWindowTitle"), T("ShellMenuAdvancedSharing"), T("ShellMenuAdvancedPublishing"),
                T("CreateFileDropBoxLinkTitle"), T("tbSearch") }.Concat(Tools), Texts(null, Shared));
            // The second field is 0 for the file link above and 1 for this folder.
            Assert.Equal("15|1|7|1001|A_-ColN/Work/Shared", Click(T("CopyShareLinkWindowTitle"), null, Shared));
            Assert.Equal(@"14|1|" + Shared, Click(T("ShellMenuAdvancedSharing"), null, Shared));
            Assert.Equal(@"12|1|" + Shared, Click(T("ShellMenuAdvancedPublishing"), null, Shared));
            Assert.Equal("17|1|A_-ColN/Work/Shared|", Click(T("CreateFileDropBoxLinkTitle"), null, Shared));
            Assert.Equal("10|" + Shared, Click(T("tbSearch"), null, Shared));
        }

        [Fact]
        public void DropBoxFolderMenu_CopiesItsLink()
        {
            Assert.Equal("18|1|A_-ColN/Work/Inbox|" + InboxURL, Click(T("CopyFileDropBoxLinkTitle"), null, @"A:\Work\Inbox"));
        }

        [Fact]
        public void FolderInAnotherUsersShare_WithoutFullAccess_CannotBeReshared()
        {
            // Copying a link and creating a drop box are shown but disabled, while rename and the
            // share and publish entries are missing entirely.
            Assert.Equal(new[] { T("CopyShareLinkWindowTitle") + " (disabled)", T("CreateFileDropBoxLinkTitle") + " (disabled)", T("tbSearch") }.Concat(Tools),
                Texts(null, @"S:\Docs"));
        }

        [Fact]
        public void BackgroundMenu_CreatesAFolderOnlyWithPermission()
        {
            Assert.Equal(new[] { T("CreateFolderWindowTitle"), T("tbSearch") }, Texts(Work));
            Assert.Equal("21|" + Work, Click(T("CreateFolderWindowTitle"), Work));
            Assert.Equal("10|" + Work, Click(T("tbSearch"), Work));
            // Without the permission, the background menu keeps only search.
            Assert.Equal(new[] { T("tbSearch") }, Texts(@"S:\Docs"));
        }

        [Fact]
        public void NoMenu_WhenLoggedOutOrDisabled()
        {
            try
            {
                fixture.SetLoggedIn(false);
                Assert.Empty(Open(null, Free).MenuItems);
                Assert.Empty(Open(Work).MenuItems);
                fixture.SetLoggedIn(true);
                fixture.SetEnabled(false);
                Assert.Empty(Open(null, Free).MenuItems);
                Assert.Empty(Open(Work).MenuItems);
            }
            finally
            {
                // Both flags are restored even when an assertion fails, since the shared fixture
                // would otherwise leave later tests with empty menus.
                fixture.SetLoggedIn(true);
                fixture.SetEnabled(true);
            }
        }
    }
}
