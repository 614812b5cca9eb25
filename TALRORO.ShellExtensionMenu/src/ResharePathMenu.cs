/*
 * Adds a share entry to a shell submenu for a path that may be reshared. CanShowMenu queries the
 * share reader and caches the edit flag, permission and object id. The click handler later packs
 * those cached values with the sanitized path into one command string.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Localization;

namespace TALRORO
{
    public class ResharePathMenu
    {
        private bool bDebug = false;

        private string localPath = null;
        private bool bEditShare = false;
        private double _permission = 0;
        private long _objID = 0;
        private bool _bFolder = true;

        public ResharePathMenu(string path, bool bFolder)
        {
            this.localPath = path;
            this._bFolder = bFolder;
        }

        /// <summary>
        /// Returns the first two elements of the reshare query. The cached fields feed
        /// shareFileMenuItemAction, which sends permission 0 and id 0 if this was never called.
        /// </summary>
        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("ResharePathMenu:" + this.localPath, true);
            }
            var ret = DBShareFileReaderHelper.InstanceShareFileReader.AllowToReshare(this.localPath, this._bFolder);
            bEditShare = ret.Item2;
            _permission = ret.Item3;
            _objID = ret.Item4;

            return new Tuple<bool, bool>(ret.Item1, ret.Item2);
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator=false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            string title = LocalizationService.Instance.GetString("ShellMenuShareWithOthers");

            var shareMenuItem = new ToolStripMenuItem { Text = title, Image = Resource.MenuShare };
            shareMenuItem.Click += new EventHandler((sender, args) =>
            {
                this.shareFileMenuItemAction();
            });

            menuItem.DropDownItems.Add(shareMenuItem);
        }
        
        private void shareFileMenuItemAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(this.localPath))
                {
                    int iShareType = (int)const_value.ShellCommand.Shell_CopyShareLink;

                    // When the cached edit flag is set, the literal code 16 replaces the copy-link
                    // command type.
                    if (this.bEditShare)
                    {
                        iShareType = 16;
                    }

                    string szMoreData = "";

                    // Sanitizing maps any '|' in the path to "_-PipE", so it cannot be read as a
                    // field separator. For a folder with permission 3, id 42 and path C:\a\b?.txt,
                    // the payload is "1|3|42|C:\a\b_-QstN.txt".
                    string safeParam2 = PathSanitizer.SanitizeWindowsPath(this.localPath);
                    if (this._bFolder)
                    {
                        szMoreData = "1" + "|" + this._permission + "|" + this._objID + "|" + safeParam2;
                    }
                    else
                    {
                        szMoreData = "0" + "|" + this._permission + "|" + this._objID + "|" + safeParam2;
                    }
                    SendCommandBase.SendCommand(iShareType.ToString(), szMoreData, "ShellExtensionMenu");
                }
            }
            catch(Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("ResharePathMenu:" + ex.Message, false);
            }
        }
    }
}
