/*
 * Builds the entries of a shell context menu for one local file or folder and, when an entry is
 * clicked, forwards a numbered command with a pipe-delimited payload through
 * SendCommandBase.SendCommand. The caller constructs it with the path, then calls CanShowMenu or
 * CanShowCreateFolderMenu; their Check methods read share, publish, drop box and lock state from
 * database helpers into private fields. The Create methods then read only those fields to decide
 * which ToolStripMenuItems to add, which to disable and what text to show, so calling them before
 * a Check leaves every flag at its default. Several Check methods write _bSharePath, so whichever
 * runs last decides its value.
 */
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Windows.Forms;
using const_value;

using System.Security.Cryptography;
using WebDAV.SQLiteClient;
using Localization;

namespace TALRORO
{
    public class ExtensionMenusHelper
    {
        enum ENUM_MenuType
        {
            enum_default = 0,
            enum_CopyALink,
            enum_CreateShare,
            enum_CreatePublish,
            enum_CopyDrobBox,
            enum_Search,
            enum_ManageShare,
            enum_ManagePublish,
            enum_ManageDropBox,
            enum_ManageLockList,
            enum_Lock,
            enum_Unlock
        }

        /// <summary>
        /// Written by CheckShare, CheckDropBox and CheckFileLock. For a folder CanShowMenu runs
        /// CheckDropBox after CheckShare, and for a file CheckFileLock runs after CheckShare, so
        /// the later result overwrites the earlier one. It chooses the branch in CreateSubMenus and
        /// disables items in several Create methods.
        /// </summary>
        private bool _bSharePath = false;
        private string localPath;
        private bool _bFolder;

        private ENUM_MenuType _menuType = ENUM_MenuType.enum_default;

        /// <summary>
        /// Set only by CheckFileLock, so for a folder it keeps the enum's default value.
        /// CreateLockLUnlockMenuItem adds an item only for enum_Nothing, enum_OwnerLocked or
        /// enum_OtherLocked; any other value adds nothing.
        /// </summary>
        private WebDAV.SQLiteClient.LockCloudFileDB.ENUM_LOCK_TYPE lockType;
        public bool _bShowLockMenu = false;

        private bool bEditShare;
        /// <summary>
        /// Numeric permission level from CheckShare, compared against fixed thresholds: 6 or more
        /// shows create folder and rename and enables the drop box items inside a share path, and 7
        /// or more enables rename. It also becomes the second field of the copy-link payload.
        /// </summary>
        private double _permission;
        /// <summary>
        /// Object id from CheckShare, sent only as the third field of the copy-link payload.
        /// </summary>
        private long _objID;
        private bool _bShowShareMenu = false;
        /// <summary>
        /// Inside a share path, a false value disables copy link, advanced share and publish. It
        /// also keeps createShareMenuItemAction on the plain share command even when bEditShare is
        /// true.
        /// </summary>
        private bool _bAllowToReshare = false;

        /// <summary>
        /// When true, publishFileMenuItemAction sends Shell_EditPublishFile instead of
        /// Shell_PublishFile.
        /// </summary>
        private bool _bEditPublishPath = false;
        private bool _bShowPublishMenu = false;

        private bool _bShowDropBoxMenu = false;
        /// <summary>
        /// An empty value means no drop box link exists yet: the item shows the create title and
        /// sends Shell_GetDropBoxMenuURL. A non-empty value switches to the copy title and
        /// Shell_CopyDropBoxMenuURL and is appended to the payload.
        /// </summary>
        private string _strDropboxURL = "";

        private bool _bShowSearchMenu = false;

        /// <summary>
        /// This flag and the next are only ever set to true, by CheckCreateFolderRenameMenu, and
        /// nothing resets them. A repeated check on the same instance therefore cannot hide these
        /// items again.
        /// </summary>
        private bool _bShowCreateFolderMenu = false;
        private bool _bShowRenameMenu = false;

        /// <summary>
        /// FileOwner, LockBy and CurrentUser are filled by CheckFileLock. CreateLockLUnlockMenuItem
        /// compares FileOwner with CurrentUser to pick force unlock, and the unlock actions append
        /// LockBy to their payload.
        /// </summary>
        public string FileOwner
        {
            get; set;
        }

        public string LockBy
        {
            get; set;
        }

        public string CurrentUser
        {
            get; set;
        }

        /// <summary>
        /// Only stores the path and the folder flag; no database is queried until a CanShow method
        /// runs.
        /// </summary>
        public ExtensionMenusHelper(string path, bool bFolder)
        {
            localPath = path;
            _bFolder = bFolder;
        }

        /// <summary>
        /// For a folder it reads share state first so that _permission is current. For a file
        /// _permission keeps whatever an earlier call left, which is 0 on a new instance, so the
        /// result is false until CheckShare has run.
        /// </summary>
        public bool CanShowCreateFolderMenu()
        {
            if (this._bFolder)
            {
                CheckShare();
            }

            CheckCreateFolderRenameMenu();

            return this._bShowCreateFolderMenu;
        }
        /// <summary>
        /// Folders are checked for share, drop box and publish; files are checked for share and
        /// then lock state. Because CheckCreateFolderRenameMenu runs last, it sees the _permission
        /// that CheckShare just set. The method returns true when any of the six flags is set.
        /// </summary>
        public bool CanShowMenu()
        {
            if (_bFolder)
            {
                CheckShare();
                CheckDropBox();
                CheckPublish();
            }
            else
            {
                CheckShare();
                CheckFileLock();
            }

            CheckCreateFolderRenameMenu();

            return _bShowLockMenu || _bShowShareMenu || _bShowDropBoxMenu || _bShowPublishMenu
                || _bShowCreateFolderMenu || _bShowRenameMenu;
        }
        /// <summary>
        /// Both flags turn on at _permission 6 or more. For example 5 leaves them as they were, and
        /// 6 sets both; rename is only enabled later at 7. Logs the outcome either way.
        /// </summary>
        private void CheckCreateFolderRenameMenu()
        {
            if (_permission >= 6)
            {
                this._bShowCreateFolderMenu = true;
                this._bShowRenameMenu = true;
            }

            LogShellWrHelper.shellLogWriter.SaveLogEx($"CheckCreateFolderRenameMenu:{localPath}, permission:{_permission}, ShowCreateFolderMenu:{_bShowCreateFolderMenu}, ShowRenameMenu:{_bShowRenameMenu}", true, true);
        }

        /// <summary>
        /// Reads a six-part lock tuple for the path into fields. CloseDB sits in finally, so the
        /// database is closed even when GetLockInfo throws, and the exception still reaches the
        /// CanShow caller. The lock tuple's sixth item overwrites _bSharePath.
        /// </summary>
        private void CheckFileLock()
        {
            LockCloudFileDB lockDbHelper = new LockCloudFileDB();
            lockDbHelper.OpenDB();
            try
            {
                var result = lockDbHelper.GetLockInfo(localPath);
                lockType = result.Item1;
                FileOwner = result.Item2;
                LockBy = result.Item3;
                CurrentUser = result.Item4;
                _bShowLockMenu = result.Item5;
                this._bSharePath = result.Item6;
            }
            finally
            {
                lockDbHelper.CloseDB();
            }

            LogShellWrHelper.shellLogWriter.SaveLogEx($"CheckFileLock:{localPath}, {_bShowLockMenu}, {_bSharePath}", true, true);
        }

        /// <summary>
        /// Maps the six-part result in order: show share, edit share, permission, object id, share
        /// path and allow reshare. Every later menu decision that depends on permission or
        /// resharing relies on this having run.
        /// </summary>
        private void CheckShare()
        {
            var result = DBShareFileReaderHelper.InstanceShareFileReader.CanShareInStorageAndSharePath(localPath, this._bFolder);
            _bShowShareMenu = result.Item1;
            bEditShare = result.Item2;
            _permission = result.Item3;
            _objID = result.Item4;
            _bSharePath = result.Item5;
            _bAllowToReshare = result.Item6;

            LogShellWrHelper.shellLogWriter.SaveLogEx($"CheckShare:{localPath}, ShowShareMenu:{_bShowShareMenu}, EditShare:{bEditShare}, permission:{_permission}, objID:{_objID}, SharePath:{_bSharePath}, AllowToReshare:{_bAllowToReshare}", true, true);
        }

        /// <summary>
        /// Fills the publish flag and the edit-publish flag used to choose the publish command.
        /// </summary>
        private void CheckPublish()
        {
            var result = DBShareFileReaderHelper.InstanceShareFileReader.IsPublishedFile(localPath);
            _bShowPublishMenu = result.Item1;
            _bEditPublishPath = result.Item2;

            LogShellWrHelper.shellLogWriter.SaveLogEx($"CheckPublish:{localPath}, {_bShowPublishMenu}, {_bEditPublishPath}", true, true);
        }

        /// <summary>
        /// Takes the existing drop box URL, the show flag and a share-path flag. For folders this
        /// runs after CheckShare, so its share-path value is the one that stays.
        /// </summary>
        private void CheckDropBox()
        {
            DropBoxContentMenuDB dropboxContentMenu = new DropBoxContentMenuDB();
            var result = dropboxContentMenu.GetDropboxInfo(localPath);
            _strDropboxURL = result.Item1;
            _bShowDropBoxMenu = result.Item2;
            _bSharePath = result.Item3;

            LogShellWrHelper.shellLogWriter.SaveLogEx($"CheckDropBox:{localPath}, {_strDropboxURL}, {_bShowDropBoxMenu}, {_bSharePath}", true, true);
        }

        /// <summary>
        /// Picks the copy title when a URL already exists, otherwise the create title. Inside a
        /// share path with permission below 6 the text is forced back to the create title and the
        /// item is disabled. For example, share path, permission 4 and a stored URL give a disabled
        /// create item.
        /// </summary>
        public void CreateDropBoxMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            string strDropboxTitle = LocalizationService.Instance.GetString("CreateFileDropBoxLinkTitle");
            if (!string.IsNullOrEmpty(_strDropboxURL))
            {
                strDropboxTitle = LocalizationService.Instance.GetString("CopyFileDropBoxLinkTitle");
            }
            
            var dropBoxMenu = new ToolStripMenuItem { Text = strDropboxTitle, Image = TALRORO.Resource.DropboxMenu };

            if (_bSharePath && _permission < 6)
            {
                dropBoxMenu.Text = LocalizationService.Instance.GetString("CreateFileDropBoxLinkTitle");
                dropBoxMenu.Enabled = false;
            }

            // The handler is attached even when the item is disabled above.
            dropBoxMenu.Click += (sender, args) => GetDropboxURLAction();

            menuItem.DropDownItems.Add(dropBoxMenu);
            
        }

        /// <summary>
        /// Sends "1|&lt;sanitized path&gt;|&lt;url&gt;", with the leading field fixed at 1 and the
        /// URL empty when no link exists. Exceptions are logged and not rethrown, so a failed send
        /// stays inside the click handler.
        /// </summary>
        private void GetDropboxURLAction()
        {
            try
            {
                int iCommand = (int)const_value.ShellCommand.Shell_GetDropBoxMenuURL;
                if (!string.IsNullOrEmpty(_strDropboxURL))
                {
                    iCommand = (int)const_value.ShellCommand.Shell_CopyDropBoxMenuURL;
                }

                string sendStr = "";
                string sanitizedPath = PathSanitizer.SanitizeWindowsPath(localPath);
                sendStr = "1" + "|" + sanitizedPath + "|" + _strDropboxURL;

                SendCommandBase.SendCommand(iCommand.ToString(), sendStr, "ShellExtensionMenu");
            }
            catch(Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog($"DropBoxMenu:{ex.Message}", false);
            }
        }


        /// <summary>
        /// Returns early unless rename is allowed, then adds an optional leading separator, the
        /// rename item and a trailing separator. It adds only the rename entry; bSeparator is
        /// passed on but CreateRenameMenuItem does not read it.
        /// </summary>
        public void CreateFolderRenameMenuItems(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!this._bShowRenameMenu)
            {
                return;
            }
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            // Create Rename Menu
            CreateRenameMenuItem(menuItem, bSeparator);

            // add separator
            menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
        }
        /// <summary>
        /// Adds nothing unless _permission reached 6 in CheckCreateFolderRenameMenu; otherwise it
        /// adds an optional leading separator, the item and a trailing separator.
        /// </summary>
        public void CreateFolderMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (this._bShowCreateFolderMenu)
            {
                if (bSeparator)
                {
                    menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
                }
                var createFolderMenuItem = new ToolStripMenuItem() {
                    Text = LocalizationService.Instance.GetString("CreateFolderWindowTitle"),
                    Image = TALRORO.Resource.NewFolder
                };
                
                createFolderMenuItem.Click += (sender, args) => CreateFolderAction();

                menuItem.DropDownItems.Add(createFolderMenuItem);

                // add separator
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }
        }
        /// <summary>
        /// Visible from permission 6 but enabled only from 7. For example permission 6 shows a
        /// greyed-out Rename, while 7 makes it clickable.
        /// </summary>
        private void CreateRenameMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (this._bShowRenameMenu)
            {
                var renameMenuItem = new ToolStripMenuItem() {
                    Text = LocalizationService.Instance.GetString("BtnRename"),
                    Image = TALRORO.Resource.Rename
                };
                double tmp_renameLimit = 7;
                renameMenuItem.Enabled = this._permission >= tmp_renameLimit;
                renameMenuItem.Click += (sender, args) => RenameAction();

                menuItem.DropDownItems.Add(renameMenuItem);
            }
        }

        /// <summary>
        /// Sends the raw localPath with Shell_CreateFolder. A send failure is logged, not rethrown.
        /// </summary>
        private void CreateFolderAction()
        {
            try
            {
                SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_CreateFolder).ToString(),
                               localPath, "ShellExtensionMenu");
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("CreateFolderMenu:" + ex.Message, false);
            }

        }

        /// <summary>
        /// Same pattern as CreateFolderAction, sending Shell_Rename with the raw path.
        /// </summary>
        private void RenameAction()
        {
            try
            {
                SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Rename).ToString(),
                               localPath, "ShellExtensionMenu");
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("RenameMenu:" + ex.Message, false);
            }

        }

        /// <summary>
        /// Adds at most one item, chosen by lockType. An unlocked file gets Lock, and the owner's
        /// own lock gets Unlock. A file locked by someone else gets Force Unlock naming LockBy when
        /// FileOwner matches CurrentUser, ignoring case; otherwise it gets a disabled "locked by"
        /// item.
        /// </summary>
        public void CreateLockLUnlockMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.enum_Nothing)
            {
                ToolStripMenuItem lockMenuItem = new ToolStripMenuItem() { Text = LocalizationService.Instance.GetString("ShellMenuLock"), Image = TALRORO.Resource.MenuLock};
                lockMenuItem.Click += (sender, args) => LockFileAction();

                menuItem.DropDownItems.Add(lockMenuItem);
                return;
            }

            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.enum_OwnerLocked)
            {
                ToolStripMenuItem unlockMenuItem = new ToolStripMenuItem() { Text = LocalizationService.Instance.GetString("ShellMenuUnlock"), Image = TALRORO.Resource.MenuLock };
                unlockMenuItem.Click += (sender, args) => UnlockFileOwnerAction();

                menuItem.DropDownItems.Add(unlockMenuItem);
                return;
            }

            if (lockType == LockCloudFileDB.ENUM_LOCK_TYPE.enum_OtherLocked)
            {
                // string.Compare with ignoreCase true returns 0 for equal text regardless of case,
                // and also when both values are null.
                if (string.Compare(FileOwner, CurrentUser, true) == 0)
                {
                    ToolStripMenuItem unlockMenuItem = new ToolStripMenuItem() { Text = LocalizationService.Instance.GetString("ShellMenuForceUnlock", this.LockBy), Image = TALRORO.Resource.MenuLock };
                    unlockMenuItem.Click += (sender, args) => UnlockFileByOterhAction();

                    menuItem.DropDownItems.Add(unlockMenuItem);
                    return;
                }
                else
                {
                    ToolStripMenuItem disabledMenuItem = new ToolStripMenuItem() { Text = LocalizationService.Instance.GetString("ShellMenuLockedBy", this.LockBy), Image = TALRORO.Resource.MenuLock };
                    disabledMenuItem.Enabled = false;

                    menuItem.DropDownItems.Add(disabledMenuItem);
                }
            }
        }

        /// <summary>
        /// Only called from CreateManageMenuItems, which places it inside the Tools submenu.
        /// </summary>
        private void CreateManageLockUnlockMenu(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            ToolStripMenuItem manageLockListsMenuItem = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuManageLockedFiles"),
                Image = TALRORO.Resource.MenuLock
            };
            manageLockListsMenuItem.Click += (sender, args) => ShowLockListhAction();

            menuItem.DropDownItems.Add(manageLockListsMenuItem);
        }

        /// <summary>
        /// Unlike the create folder and rename actions, it has no catch, so a send failure
        /// propagates out of the Click handler.
        /// </summary>
        private void LockFileAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Lock).ToString(),
                                localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// Added unconditionally. CreateSubMenus calls it only for files.
        /// </summary>
        public void CreatePreviewMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            ToolStripMenuItem previewMenuItem = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuFastPreview"),
                Image = TALRORO.Resource.Preview
            };
            previewMenuItem.Click += (sender, args) => PreviewAction();

            menuItem.DropDownItems.Add(previewMenuItem);
        }

        private void PreviewAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Preview).ToString(),
                               localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// Payload is "&lt;path&gt;|&lt;LockBy&gt;" with Shell_Unlock_Owner; the path is not
        /// sanitized here.
        /// </summary>
        private void UnlockFileOwnerAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Unlock_Owner).ToString(),
                               localPath + "|" + this.LockBy, "ShellExtensionMenu");
        }

        /// <summary>
        /// Same payload as the owner unlock, sent with Shell_Unlock_Other for the force-unlock
        /// entry.
        /// </summary>
        private void UnlockFileByOterhAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Unlock_Other).ToString(),
                               localPath + "|" + this.LockBy, "ShellExtensionMenu");
        }

        private void ShowLockListhAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManageLock).ToString(),
                               localPath, "ShellExtensionMenu");
        }


        /// <summary>
        /// Assembles the whole submenu in a fixed order, starting with the rename group. A folder
        /// gets copy link, then drop box and search; outside a share path advanced share and
        /// publish come before them. A file gets copy link and the lock item in both branches, then
        /// preview. The Tools submenu is appended when any of five show flags is set.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            CreateFolderRenameMenuItems(menuItem, false);

            if (_bFolder)
            {
                CreateCopyLinkMenuItem(menuItem, false);
                if (_bSharePath)
                {
                    CreateDropBoxMenuItem(menuItem, true);
                    CreateSearchMenuItem(menuItem, true);
                }
                else
                {
                    CreateAdvancedShareMenuItem(menuItem, false);
                    CreatePublishMenuItem(menuItem, false);
                    CreateDropBoxMenuItem(menuItem, true);
                    CreateSearchMenuItem(menuItem, true);
                }
            }
            else
            {
                if (_bSharePath) // if it's share folder or drop box
                {
                    CreateCopyLinkMenuItem(menuItem, false);
                    CreateLockLUnlockMenuItem(menuItem, true);
                }
                else
                {
                    CreateCopyLinkMenuItem(menuItem, false);
                    CreateLockLUnlockMenuItem(menuItem, true);
                }

                CreatePreviewMenuItem(menuItem, false);

            }

            if (_bShowDropBoxMenu || _bShowLockMenu || _bShowPublishMenu || _bShowSearchMenu || _bShowShareMenu)
            {
                CreateManageMenuItems(menuItem, true);
            }
        }

        /// <summary>
        /// Builds the Tools submenu, fills it with the manage share, publish and file drop box
        /// entries and the manage-locks entry, then attaches it to the parent.
        /// </summary>
        public void CreateManageMenuItems(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }

            // Create the main "Tools" menu
            var manageMenuItem = new ToolStripMenuItem
            {
                Text = LocalizationService.Instance.GetString("ShellMenuTools"),
                Image = TALRORO.Resource.ShellExtensionMenu
            };

            CreateManageSharePublishMenus(manageMenuItem, false);
            CreateManageLockUnlockMenu(manageMenuItem, false);

            menuItem.DropDownItems.Add(manageMenuItem);
        }


        /// <summary>
        /// Returns early unless the drop box flag is set and the path is a folder. Like
        /// CreateDropBoxMenuItem, it disables the item inside a share path when permission is below
        /// 6.
        /// </summary>
        public void CreateManageDropBoxMenu(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowDropBoxMenu || !this._bFolder)
            {
                return;
            }

            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            ToolStripMenuItem menu = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuManageDropBoxes"),
                Image = TALRORO.Resource.DropboxMenu
            };

            if (_bSharePath && _permission < 6)
            {
                menu.Enabled = false;
            }
            menu.Click += (sender, args) => ManageDropBoxesAction();

            menuItem.DropDownItems.Add(menu);
        }

        private void ManageDropBoxesAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManageDropbox).ToString(),
                                localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// Adds all three manage entries with no flag checks; any gating happens in the caller.
        /// </summary>
        public void CreateManageSharePublishMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            ToolStripMenuItem manageSharesMenuItem = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuManageShares"),
                Image = TALRORO.Resource.MenuShare
            };
            manageSharesMenuItem.Click += (sender, args) => this.ManageSharesAction();

            menuItem.DropDownItems.Add(manageSharesMenuItem);

            ToolStripMenuItem managePublishesMenuItem = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuManagePublishes"),
                Image = TALRORO.Resource.MenuPublish
            };
            managePublishesMenuItem.Click += (sender, args) => this.ManagePublishesAction();

            menuItem.DropDownItems.Add(managePublishesMenuItem);

            ToolStripMenuItem manageDropBoxesMenuItem = new ToolStripMenuItem()
            {
                Text = LocalizationService.Instance.GetString("ShellMenuManageFileDropBoxes"),
                Image = TALRORO.Resource.DropboxMenu
            };

            manageDropBoxesMenuItem.Click += (sender, args) => this.ManageFileDropBoxsAction();

            menuItem.DropDownItems.Add(manageDropBoxesMenuItem);
        }

        /// <summary>
        /// Public so it can be invoked directly as well as from the menu; sends the raw path with
        /// Shell_ManageShare.
        /// </summary>
        public void ManageSharesAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManageShare).ToString(),
                                localPath, "ShellExtensionMenu");
        }

        /// <summary>
        /// Sends the raw path with Shell_ManagePublish.
        /// </summary>
        public void ManagePublishesAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManagePublish).ToString(),
                                localPath, "ShellExtensionMenu");
        }
        /// <summary>
        /// Sends the raw path with Shell_ManageFileDropbox.
        /// </summary>
        public void ManageFileDropBoxsAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManageFileDropbox).ToString(),
                                localPath, "ShellExtensionMenu");
        }


        /// <summary>
        /// Adds nothing for files, regardless of any flag.
        /// </summary>
        public void CreateSearchMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bFolder)
            {
                return;
            }

            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            ToolStripMenuItem menu = new ToolStripMenuItem() { Text = LocalizationService.Instance.GetString("tbSearch"), Image = TALRORO.Resource.SearchMenu };
            menu.Click += (sender, args) => SearchMenuItemAction();

            menuItem.DropDownItems.Add(menu);
        }

        /// <summary>
        /// Requires the share flag, and bSeparator is not read. Inside a share path the item stays
        /// visible but is disabled unless resharing is allowed.
        /// </summary>
        public void CreateCopyLinkMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!this._bShowShareMenu)
            {
                return;
            }

            string strForm = LocalizationService.Instance.GetString("CopyShareLinkWindowTitle");
            var copyLinkMenu = new ToolStripMenuItem { Text = strForm, Image = TALRORO.Resource.MenuShare};

            if (_bSharePath && !_bAllowToReshare)
            {
                copyLinkMenu.Enabled = false;
            }

            copyLinkMenu.Click += (sender, args) => copyLinkMenuItemAction();

            menuItem.DropDownItems.Add(copyLinkMenu);
        }

        /// <summary>
        /// Shown only for folders with the share flag; the same reshare rule disables it inside a
        /// share path.
        /// </summary>
        public void CreateAdvancedShareMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            // if not folder, no advanced share menu
            if (!this._bShowShareMenu || !this._bFolder)
            {
                return;
            }

            string strForm = LocalizationService.Instance.GetString("ShellMenuAdvancedSharing");
            var shareMenu = new ToolStripMenuItem { Text = strForm, Image = TALRORO.Resource.MenuShare};

            if (_bSharePath && !_bAllowToReshare)
            {
                shareMenu.Enabled = false;
            }

            shareMenu.Click += (sender, args) => createShareMenuItemAction();

            menuItem.DropDownItems.Add(shareMenu);
        }

        /// <summary>
        /// Gated on the share flag and the folder flag, and disabled by the same reshare rule as
        /// the share items.
        /// </summary>
        public void CreatePublishMenuItem(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            if (!_bShowShareMenu || !this._bFolder)
            {
                return;
            }

            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new System.Windows.Forms.ToolStripSeparator());
            }

            string strForm = LocalizationService.Instance.GetString("ShellMenuAdvancedPublishing");
            var publishMenu = new ToolStripMenuItem { Text = strForm, Image = TALRORO.Resource.MenuPublish};

            if (_bSharePath && !_bAllowToReshare)
            {
                publishMenu.Enabled = false;
            }

            publishMenu.Click += (sender, args) => publishFileMenuItemAction();

            menuItem.DropDownItems.Add(publishMenu);
        }

        /// <summary>
        /// Sends nothing for an empty path. Failures are logged instead of escaping the click
        /// handler.
        /// </summary>
        private void SearchMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.localPath))
                {
                    SendCommandBase.SendCommand(((int)ShellCommand.Shell_Search).ToString(),
                        this.localPath, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("SearchMenuItemAction:" + ex.Message, true, false);
            }
        }

        /// <summary>
        /// The leading field marks the item type: "1|&lt;path&gt;" for a folder and
        /// "0|&lt;path&gt;" for a file. The edit command is used when CheckPublish reported an
        /// existing publish.
        /// </summary>
        private void publishFileMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.localPath))
                {
                    int iCmd = (int)ShellCommand.Shell_PublishFile;
                    if (_bEditPublishPath)
                    {
                        iCmd = (int)ShellCommand.Shell_EditPublishFile;
                    }
                    string sendStr = "";
                    if (this._bFolder)
                    {
                        sendStr = "1" + "|" + this.localPath;
                    }
                    else
                    {
                        sendStr = "0" + "|" + this.localPath;
                    }
                    SendCommandBase.SendCommand(iCmd.ToString(), sendStr, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("publishFileMenuItemAction:" + ex.Message, true, false);
            }
        }

        /// <summary>
        /// The edit command is used only when bEditShare is true and resharing is not allowed; for
        /// example edit true with reshare true still sends Shell_ShareFile. The payload uses the
        /// same 1 or 0 folder marker as publish.
        /// </summary>
        private void createShareMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.localPath))
                {
                    int iCmd = (int)const_value.ShellCommand.Shell_ShareFile;
                    if (bEditShare && !_bAllowToReshare)
                    {
                        iCmd = (int)const_value.ShellCommand.Shell_EditShareFile;
                    }

                    string sendStr = "";
                    if (this._bFolder)
                    {
                        sendStr = "1" + "|" + this.localPath;
                    }
                    else
                    {
                        sendStr = "0" + "|" + this.localPath;
                    }
                    SendCommandBase.SendCommand(iCmd.ToString(),
                        sendStr, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("createShareMenuItemAction:" + ex.Message, true, false);
            }

        }

        /// <summary>
        /// Sends four fields: the folder marker, permission, object id and the sanitized path. For
        /// example a folder with permission 7 and object id 42 sends "1|7|42|&lt;sanitized
        /// path&gt;". Permission is a double formatted by string interpolation, so whole values
        /// appear without decimals.
        /// </summary>
        private void copyLinkMenuItemAction()
        {
            try
            {
                if (!String.IsNullOrEmpty(this.localPath))
                {
                    int iCmd = (int)const_value.ShellCommand.Shell_CopyShareLink;
                    string sendStr = "";

                    string sanitizedPath = PathSanitizer.SanitizeWindowsPath(this.localPath);

                    if (this._bFolder)
                    {
                        sendStr = $"1|{this._permission}|{this._objID}|{sanitizedPath}";
                    }
                    else
                    {
                        sendStr = $"0|{this._permission}|{this._objID}|{sanitizedPath}";
                    }
                    SendCommandBase.SendCommand(iCmd.ToString(), sendStr, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLogEx("copyLinkMenuItemAction:" + ex.Message, true, false);
            }
        }
       
    }
}
