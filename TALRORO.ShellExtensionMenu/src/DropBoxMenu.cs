/*
 * Builds the Dropbox entries of a shell context menu for one local path. CanShowMenu must run
 * first: it asks DropBoxContentMenuDB about the path, caches the Dropbox URL and the storage flag,
 * and returns whether the menu should appear. CreateSubMenus then reads that cached URL to decide
 * which items to add. The click handlers either send numbered commands through SendCommandBase or
 * open the URL in a browser. The copy and open handlers log their exceptions rather than
 * rethrowing them.
 */
using System;
using System.Text;
using WebDAV.SQLiteClient;
using System.Windows.Forms;
using TALRORO.Common.Util;

namespace TALRORO
{
	public class DropBoxMenu
	{
        private string localPath;
        private bool bDebug;
		#region 属性字段

		/// <summary>
		/// Filled by CanShowMenu from the third item of the lookup result and not read anywhere in
		/// this class.
		/// </summary>
		public bool IsStoragePath
        {
            get;
            set;
        }

        /// <summary>
        /// Stays empty until CanShowMenu runs, and an empty value means no link is known. That
        /// trims the submenu and changes which copy command is sent.
        /// </summary>
        private string strDropboxURL = "";

		#endregion

		#region 生成对应右键菜单
		/// <summary>
		/// Only stores the path; no lookup happens until CanShowMenu is called.
		/// </summary>
		public DropBoxMenu(string path)
        {
            this.localPath = path;
        }
        /// <summary>
        /// Has side effects as well as a result: it refreshes strDropboxURL and IsStoragePath,
        /// which CreateSubMenus and the click handlers depend on.
        /// </summary>
        public bool CanShowMenu()
        {
            
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + localPath, true);
            }

            DropBoxContentMenuDB db = new DropBoxContentMenuDB();
            // Item1 is the URL, Item2 says whether the path is inside a Dropbox, and Item3 is the
            // storage-path flag.
            Tuple<string, bool, bool> dropInfo = db.GetDropboxInfo(localPath);
            strDropboxURL = dropInfo.Item1;
            bool isInDropbox = dropInfo.Item2;
            IsStoragePath = dropInfo.Item3;

            return isInDropbox;
        }

		/// <summary>
		/// 1.生成前缀右键菜单
		/// </summary>
		/// <param name="menuItem"></param>
		public void CreateSubMenus(ToolStripMenuItem menuItem)
        {

            #region 复制dropbox URL

            ToolStripMenuItem copyURLMenuItem = new ToolStripMenuItem();
            copyURLMenuItem.Text = Localization.LocalizationService.Instance.GetString("ShellMenuGetFileDropBox");
            copyURLMenuItem.Image = Resource.DropboxMenu;
            copyURLMenuItem.Click += (object sender, EventArgs args) =>
            {
                GetDropboxURLAction();
            };
            //添加到父菜单
            menuItem.DropDownItems.Add(copyURLMenuItem);
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu: copyURLMenuItem", true);
            }
            // With no URL the method stops after the copy item, so the submenu holds just that one
            // entry and the open and manage items are left out.
            if (string.IsNullOrEmpty(strDropboxURL))
                return;

            #endregion
            
            #region 打开dropbox URL

            ToolStripMenuItem openDropboxURLMenuItem = new ToolStripMenuItem();
            openDropboxURLMenuItem.Text = Localization.LocalizationService.Instance.GetString("ShellMenuOpenTrueDropBoxPage");
            openDropboxURLMenuItem.Image = Resource.DropboxMenu;
            openDropboxURLMenuItem.Click += (object sender, EventArgs args) =>
            {
                OpenDropboxULRAction();
            };
            //添加到父菜单
            menuItem.DropDownItems.Add(openDropboxURLMenuItem);
            if (bDebug)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu: openDropboxURLMenuItem", true);
            }
            #endregion

            #region Manage Dropboxes

            ToolStripMenuItem manageDropBoxesMenuItem = new ToolStripMenuItem();
            manageDropBoxesMenuItem.Text = Localization.LocalizationService.Instance.GetString("ShellMenuManageDropBoxes");
            manageDropBoxesMenuItem.Image = Resource.DropboxMenu;
            manageDropBoxesMenuItem.Click += (object sender, EventArgs args) =>
            {
                ManageDropBoxesAction();
            };
            //添加到父菜单
            menuItem.DropDownItems.Add(manageDropBoxesMenuItem);
            #endregion
        }
        #endregion

        #region 右键点击事件


        /// <summary>
        /// 复制当前目录dropbox URL
        /// </summary>
        private void GetDropboxURLAction()
        {
            
            try
            {
                // An empty URL keeps CopyDropBoxLink, while a cached URL switches to
                // CopyDropBoxLinkWithoutQuery; the command number travels as text.
                int cmd = (int)Command.CopyDropBoxLink;
                if (!string.IsNullOrEmpty(strDropboxURL))
                {
                    cmd = (int)Command.CopyDropBoxLinkWithoutQuery;
                }
                string framedMessage = "";
                string sanitizedPath = PathSanitizer.SanitizeWindowsPath(localPath);
                // The message is pipe-separated, so for example the path C:\a with an empty URL
                // becomes "1|C:\a|".
                framedMessage = "1|" + sanitizedPath + "|" + strDropboxURL;
                SendCommandBase.SendCommand(cmd.ToString(), framedMessage, "ShellExtensionMenu");
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + ex.Message, false);
            }
        }

        /// <summary>
        /// 打开dropbox URL
        /// </summary>
        private void OpenDropboxULRAction()
        {
            try
            {
                if (!string.IsNullOrEmpty(strDropboxURL))
                {
                    // A malformed URL makes the Uri constructor throw, which the catch below logs.
                    // AbsoluteUri passes the normalized form to the browser.
                    Uri myUri = new Uri(strDropboxURL);
                    BrowserUtil.DTAOpenUrl(myUri.AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                LogShellWrHelper.shellLogWriter.SaveLog("DropBoxMenu:" + ex.Message, false);
            }
        }

        /// <summary>
        /// 管理dropboxes
        /// </summary>
        private void ManageDropBoxesAction()
        {

            // Sends the raw local path as the whole message, without the sanitizing or "1|"
            // framing used by the copy command. Exceptions are not caught here.
            SendCommandBase.SendCommand(((int)Command.ManageDropBoxes).ToString(), localPath, "ShellExtensionMenu");
        }
        #endregion
    }
}
