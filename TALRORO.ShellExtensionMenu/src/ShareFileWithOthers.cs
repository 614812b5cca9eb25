/*
 * Adds the share entry for one path to a ToolStrip context menu and sends a share command when it
 * is clicked. CanShowMenu must run first: it stores Item2 of IsSharedFile as the edit flag that
 * the click handler reads. The click sends Shell_ShareFile (13), or Shell_EditShareFile (14) when
 * the flag is set, with "1|path" for a folder or "0|path" for a file.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Localization;

namespace TALRORO
{
    public class ShareFileWithOthers
    {
        /// <summary>
        /// This is true here, so every CanShowMenu call logs the path it checks.
        /// </summary>
        private bool bDebug = true;

        private string localPath = null;
        /// <summary>
        /// This is set only by CanShowMenu and stays false if that method is never called.
        /// </summary>
        private bool bEditShare = false;
        private bool _bFolder = true;

        public ShareFileWithOthers(string path, bool bFolder)
        {
            _bFolder = bFolder;
            this.localPath = path;
        }

        /// <summary>
        /// The tuple is returned unchanged to the caller, and only Item2 is kept.
        /// </summary>
        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("ShareFileWithOthersMenu:" + this.localPath, true);
            }
            var ret = DBShareFileReaderHelper.InstanceShareFileReader.IsSharedFile(this.localPath);
            this.bEditShare = ret.Item2;
            return ret;
        }

        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator=false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            // The title stays the same whether the path is shared or not. Only the command number
            // changes.
            string title = LocalizationService.Instance.GetString("ShellMenuShareWithOthers");
            
            var shareMenuItem = new ToolStripMenuItem { Text = title, Image = Resource.MenuShare };
            // The handler uses the path and flag as they are at click time.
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
                    int iShareType = (int)const_value.ShellCommand.Shell_ShareFile;

                    // An existing share sends the edit command (14) in place of a new share (13).
                    if (this.bEditShare)
                    {
                        iShareType = (int)const_value.ShellCommand.Shell_EditShareFile;
                    }

                    string szMoreData = "";

                    // The folder flag comes first, then a "|" and the path.
                    if (this._bFolder)
                    {
                        szMoreData = "1" + "|" + this.localPath;
                    }
                    else
                    {
                        szMoreData = "0" + "|" + this.localPath;
                    }
                    SendCommandBase.SendCommand(iShareType.ToString(), szMoreData, "ShellExtensionMenu");
                }
            }
            catch(Exception ex)
            {
                // The exception message is logged and the click ends quietly.
                LogShellWrHelper.shellLogWriter.SaveLog("ShareFileWithOthersMenu:" + ex.Message, false);
            }
        }
    }
}
