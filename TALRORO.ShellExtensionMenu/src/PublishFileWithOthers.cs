/*
 * Adds the publish entry for one path to a ToolStrip context menu and sends the matching command
 * when it is clicked. Call CanShowMenu first: it stores whether the path is already published.
 * CreateSubMenus uses that flag to pick the title, and the click handler uses it to pick command
 * 11 or 12. The command data is "1|path" for a folder or "0|path" for a file.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Localization;
namespace TALRORO
{
    public class PublishFileWithOthers
    {
        /// <summary>
        /// When true, CanShowMenu logs the path it checks.
        /// </summary>
        private bool bDebug = false;

        private string localPath = null;
        /// <summary>
        /// This holds Item2 of the last CanShowMenu result and stays false until that method runs.
        /// </summary>
        private bool bPublishedPath = false;
        private bool _bFolder = true;

        public PublishFileWithOthers(string path, bool bFolder)
        {
            this.localPath = path;
            this._bFolder = bFolder;
        }

        public Tuple<bool, bool> CanShowMenu()
        {
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("PublishFileWithOthersMenu:" + this.localPath, true);
            }
            // The whole tuple goes back to the caller. Only Item2 is kept here.
            var ret = DBShareFileReaderHelper.InstanceShareFileReader.IsPublishedFile(this.localPath);
            bPublishedPath = ret.Item2;
            return ret;
        }

        /// <summary>
        /// The separator, if requested, is added before the entry so it divides this entry from the
        /// items above.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator=false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            string title = LocalizationService.Instance.GetString("ShellMenuPublishAndCreateLink");
            // A path that is already published gets the copy-URLs title in place of
            // publish-and-create-link.
            if (this.bPublishedPath)
            {
                title = LocalizationService.Instance.GetString("ShellMenuCopyPublishUrls");
            }
            
            var publishMenuItem = new ToolStripMenuItem { Text = title, Image = Resource.MenuPublish };
            // The handler captures this instance, so the click uses the path and flag stored at
            // build time.
            publishMenuItem.Click += new EventHandler((sender, args) =>
            {
                this.publishFileMenuItemAction();
            });

            menuItem.DropDownItems.Add(publishMenuItem);
        }

        private void publishFileMenuItemAction()
        {
            try
            {
                // An empty path sends nothing.
                if (!string.IsNullOrEmpty(this.localPath))
                {
                    int ipublishType = (int)const_value.ShellCommand.Shell_PublishFile;

                    // Published paths send Shell_EditPublishFile (12) instead of Shell_PublishFile
                    // (11).
                    if (bPublishedPath)
                    {
                        ipublishType = (int)const_value.ShellCommand.Shell_EditPublishFile;
                    }

                    string szMoreData = "";

                    // The leading 1 or 0 tells the receiver whether the path is a folder.
                    if (this._bFolder)
                    {
                        szMoreData = "1|" + this.localPath;
                    }
                    else
                    {
                        szMoreData = "0|" + this.localPath;
                    }

                    SendCommandBase.SendCommand(ipublishType.ToString(), szMoreData, "ShellExtensionMenu");
                }
            }
            catch(Exception ex)
            {
                // Errors are logged with the exception message and not rethrown, so a failed click
                // does nothing visible.
                LogShellWrHelper.shellLogWriter.SaveLog("PublishFileWithOthersMenu:" + ex.Message, false);
            }
        }

        

    }
}
