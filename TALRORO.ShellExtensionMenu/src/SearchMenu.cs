/*
 * Adds a search entry for the folder a background click shows, and sends a search command for it.
 * CanShowMenu allows the entry only when that folder is in the mapped drive, according to
 * DropBoxContentMenuDB. The click sends Shell_Search (10) with the bare folder path.
 */
using System;
using System.Windows.Forms;
using WebDAV.SQLiteClient;
using Localization;
namespace TALRORO
{
    public class SearchMenu
    {
        private bool bDebug = false;

        /// <summary>
        /// This starts empty and is set once from the constructor.
        /// </summary>
        string backgroundPath = "";

        public SearchMenu(string path)
        {
            backgroundPath = path;
        }

        /// <summary>
        /// An optional separator goes in before the entry.
        /// </summary>
        public void CreateSubMenus(ToolStripMenuItem menuItem, bool bSeparator=false)
        {
            if (bSeparator)
            {
                menuItem.DropDownItems.Add(new ToolStripSeparator());
            }
            var searchMenuItem = new ToolStripMenuItem { Text = LocalizationService.Instance.GetString("tbSearch"), Image = Resource.SearchMenu};
            searchMenuItem.Click += new EventHandler((sender, args) =>
            {
                this.SearchMenuItemAction();
            });
            menuItem.DropDownItems.Add(searchMenuItem);

            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("SearchMenu: searchMenuItem", true);
            }
        }

        private void SearchMenuItemAction()
        {
            try
            {
                // An empty path sends no command.
                if (!string.IsNullOrEmpty(this.backgroundPath))
                {
                    // Unlike share and publish, the data is the path alone, with no folder flag in
                    // front.
                    SendCommandBase.SendCommand(((int)const_value.ShellCommand.Shell_Search).ToString(), this.backgroundPath, "ShellExtensionMenu");
                }
            }
            catch(Exception ex)
            {
                // Failures are logged, not thrown.
                LogShellWrHelper.shellLogWriter.SaveLog("SearchMenu:" + ex.Message, false);
            }
        }


        public bool CanShowMenu()
        {
            // A new database reader is created on every check.
            DropBoxContentMenuDB dropBoxContentMenuDB = new DropBoxContentMenuDB();
            return dropBoxContentMenuDB.IsPathInMappedDrive(this.backgroundPath);
        }
    }
}
