/*
 * Adds share and publish entries to a shell submenu for one path. CreateSubMenus builds the items,
 * and each click handler sends a numeric command with the unmodified path through SendCommandBase.
 * Unlike ResharePathMenu, no state is read before the menu is built.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Localization;

namespace TALRORO
{
    public class SharePathMenu
    {
        private string localPath;
        private bool bDebug = false;

        public SharePathMenu(string path)
        {
            this.localPath = path;
        }

        /// <summary>
        /// With both flags at their defaults, the submenu gains a separator followed by Share,
        /// Publish, Manage shares and Manage publishes, in that order. With bFolder false, only the
        /// two manage entries are added, since the Share and Publish pair sits inside the folder
        /// branch.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bFolder = true, bool bSeparator = true)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            if (bFolder) {
                var shareMenuItem = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuShare"), Image = Resource.MenuShare};
                shareMenuItem.Click += new EventHandler((sender, args) =>
                {
                    this.SharePathAction();
                });
                menuItem.DropDownItems.Add(shareMenuItem);

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("SharePathMenu: shareMenuItem", true);
                }

                var publishMenuItem = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuPublish"), Image = Resource.MenuPublish};
                publishMenuItem.Click += new EventHandler((sender, args) =>
                {
                    this.PublishPathAction();
                });
                menuItem.DropDownItems.Add(publishMenuItem);

                if (bDebug)
                {
                    LogShellWrHelper.shellLogWriter.SaveLog("SharePathMenu: publishMenuItem", true);
                }
            }

            var manageSharesMenuItem = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuManageShares"), Image = Resource.MenuShare};
            manageSharesMenuItem.Click += new EventHandler((sender, args) =>
            {
                this.ManageSharesAction();
            });
            menuItem.DropDownItems.Add(manageSharesMenuItem);

            var managePublishesMenuItem = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("ShellMenuManagePublishes"), Image = Resource.MenuPublish};
            managePublishesMenuItem.Click += new EventHandler((sender, args) =>
            {
                this.ManagePublishesAction();
            });
            menuItem.DropDownItems.Add(managePublishesMenuItem);
        }

        /// <summary>
        /// Sends the literal command code 5 with the raw path, which is not sanitized here.
        /// </summary>
        public void SharePathAction()
        {
            SendCommandBase.SendCommand(5.ToString(), this.localPath, "ShellExtensionMenu");
        }

        public void PublishPathAction()
        {
            // Same as SharePathAction but with the literal code 6.
            SendCommandBase.SendCommand(6.ToString(), this.localPath, "ShellExtensionMenu");
        }

        public void ManageSharesAction()
        {
            // The two manage actions take their codes from const_value.ShellCommand rather than
            // literals, and also pass the raw path.
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManageShare).ToString(), this.localPath, "ShellExtensionMenu");
        }

        public void ManagePublishesAction()
        {
            SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_ManagePublish).ToString(), this.localPath, "ShellExtensionMenu");
        }
    }
}
