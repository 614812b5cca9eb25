using System;
using System.IO;
using System.Security.AccessControl;
using TALRORO.APILibrary.API;
using TALRORO.Common.Util;
using TALRORO.WindowsPhoneDataEntities.MOD;
using WebDAVProxyCore.Data;

namespace WebDAVProxyCore.Util
{
    /// <summary>
    /// Logon of a Windows user's account, and file permissions for the settings files.
    /// </summary>
    public class ApiUtil
    {
        /// <summary>The local users group.</summary>
        public static string USERACCOUNT = @"BUILTIN\Users";

        /// <summary>The account the service runs under.</summary>
        public static string LOCALSERVICEACCOUNT = Environment.UserDomainName + @"\" + Environment.UserName;

        public ApiUtil()
        {
        }

        /// <summary>
        /// Logs on with the account; on success the customer (with its session ID) is the value.
        /// </summary>
        public FuncResult<Customers> APILogin(string user, string password)
        {
            string deviceID = UACCheckUtil.GetMachineDeviceID("WIN_VSS_");
            return SvcAPIUtil.RunSync(new APILogon_WebDAV(user, password, deviceID, false));
        }

        /// <summary>
        /// Grants the account the rights on the file (Windows ACLs).
        /// </summary>
        public bool AddFileSecurity(string filePath, string account, FileSystemRights rights, AccessControlType controlType)
        {
            FileInfo fi = new FileInfo(filePath);
            FileSecurity security = fi.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(account, rights, controlType));
            fi.SetAccessControl(security);
            return true;
        }
    }
}
