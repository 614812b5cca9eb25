/*
 * Adds a "get a link" entry for one local file or folder and sends the share request to another
 * process when it is clicked. CanShowMenu asks the shared database reader whether a link is
 * allowed. It caches whether an existing share would be edited, along with its permission and
 * object id. The click handler added by CreateSubMenus sends those cached values, so CanShowMenu
 * must run first. Otherwise add mode, permission 0 and id -1 are sent.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using TALRORO;
using Localization;
using WebDAV.SQLiteClient;


namespace TelnoVo
{
    class CreateQuickShareLinkMenu
    {
        /// <summary>
        /// Fixed false, so the path log in CanShowMenu is never written.
        /// </summary>
        bool bDebug = false;
        string localPath = null;
        bool _bFolder = true;
        bool bEditShare = false;
        double _permission = 0.0;
        long _objID = -1;

        public CreateQuickShareLinkMenu(string path, bool bFolder)
        {
            localPath = path;
            _bFolder = bFolder;
        }

        /// <summary>
        /// Returns the pair (link allowed, existing share to edit); only the caller decides whether
        /// to add the item.
        /// </summary>
        public Tuple<bool,bool> CanShowMenu()
        {
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("CreateQuickShareLinkMenu:" + localPath, true);
            }

            // The deconstructed bEditShare is a local that hides the field, so the next line
            // copies it into the field used by the click handler.
            var (allowedGetLink, bEditShare, permission, objID) = DBShareFileReaderHelper.InstanceShareFileReader.AllowToGetALink(localPath, _bFolder);
            this.bEditShare = bEditShare;
            this._permission = permission;
            this._objID = objID;

            return Tuple.Create(allowedGetLink, bEditShare);
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator = false)
        {
            // 如果需要分隔符
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var localizeKey = "GetALinkWindowTitle";
            string AddString = Localization.LocalizationService.Instance.GetString(localizeKey);
            ToolStripMenuItem shareFileMenuItem = new ToolStripMenuItem
            {
                Text = AddString,
                Image = Resource.MenuShare
            };
            // The handler reads the fields when clicked, not when the menu is built, so it uses
            // whatever CanShowMenu last stored.
            shareFileMenuItem.Click += (sender, args) => {
                shareFileMenuItemAction();
            };
            menuItem.DropDownItems.Add(shareFileMenuItem);
        }

        private void shareFileMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(localPath))
                {

                    // Adding a share is the default; a share that CanShowMenu reported as editable
                    // switches the command to edit.
                    int opt = (int)ApplicationSocket.SOCKET_CMD.SOCKET_CMD_ADD_WEBDAV_SERVER;
                    if (bEditShare)
                    {
                        //edit quick share
                        opt = (int)ApplicationSocket.SOCKET_CMD.SOCKET_CMD_EDIT_WEBDAV_SERVER;
                    }
                
                    string commandArgs =  "";
                    // The path is sanitized before it is placed last in a '|'-separated argument
                    // string.
                    string normalizedPath = PathSanitizer.SanitizeWindowsPath(localPath);
                    if (_bFolder)
                    {
                        // Format is folder flag|permission|object id|path; a folder with
                        // permission 2 and id 15 at C:\X gives "1|2|15|C:\X".
                        commandArgs = $"1|{_permission}|{_objID}|{normalizedPath}";
                    }
                    else
                    {
                        commandArgs = $"0|{_permission}|{_objID}|{normalizedPath}";
                    }
                    // The command code is sent as its decimal integer text together with the
                    // argument string and a caller name.
                    SendCommandBase.SendCommand(opt.ToString(), commandArgs, "ShellExtensionMenu");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a failed click gives the user no message.
                LogShellWrHelper.shellLogWriter.SaveLog("CreateQuickShareLinkMenu:" + ex.Message, false);
            }
        }
        
    }
}
