/*
 * Stand-in for the cloud server; not the real service.
 * Accounts: sign-up, logon and logoff, the customer profile, passwords, quota and the client settings
 * pages. Sign-in through a public SSO provider is a service this stand-in does not rebuild: it refuses.
 */
using System;
using System.Linq;

namespace CloudStub
{
    public partial class CloudServer
    {
        void MapAccounts()
        {
            Map("/API/Secure/APILogon.aspx", Logon, false);
            Map("/api/secure/SSOlogonPublicProvider.aspx", r => Fail(2, "Sign-in through a public provider is not available on this server."), false);
            Map("/API/secure/createuser.aspx", CreateOrUpdateUser, false);
            Map("/API/secure/CustomerInfo.aspx", CustomerInfo);
            Map("/API/Secure/APIUpdateCustInfo.aspx", UpdateCustInfo);
            Map("/api/secure/updatepassword.aspx", UpdatePassword);
            Map("/api/secure/comparepassword.aspx", ComparePassword);
            Map("/API/secure/AccountBalance.aspx", AccountBalance);
            Map("/api/secure/storagespace.aspx", StorageSpace);
            Map("/API/redirect.aspx", r => Ok().Add("WEBAPPURL", "http://" + r.Host), false);
            Map("/api/file/setting.aspx", Setting, false);
            Map("/API/CheckVersion.aspx", r => Ok().Add("VERSION", r["version"]).Add("NEEDUPDATE", false), false);
            Map("/api/secure/VerifyDevice.aspx", VerifyDevice);
        }

        Answer Logon(Req r)
        {
            if (r.Flag("Logoff"))
            {
                var s = Store.FindSession(r["sesID"]);
                if (s == null)
                {
                    return Fail(1, "Not logged on.");
                }
                Store.Data.Sessions.Remove(s);
                Store.Dirty = true;
                return Ok();
            }
            string name = r.Any("username", "user");
            var u = Store.FindUser(name);
            if (u == null || u.Password != r["password"])
            {
                return Fail(1, "Invalid user name or password.");
            }
            var ses = Store.NewSession(u, r["DeviceID"]);
            return Ok().Add("SESSIONID", ses.Id).Add("CUSTOMERID", u.Id).Add("PARENTID", u.ParentId)
                .Add("USERTYPE", u.UserType).Add("USERNAME", u.Name).Add("EMAIL", u.Email);
        }

        /// <summary>createuser.aspx signs up a new user; with a valid session and no sign-up key it
        /// updates the caller's profile, and its password when the old one is given and matches.</summary>
        Answer CreateOrUpdateUser(Req r)
        {
            var ses = Store.FindSession(r["sesID"]);
            if (ses != null && !r.Has("SecurityKey"))
            {
                var me = Store.GetUser(ses.UserId);
                if (r.Has("oldpassword") || r.Has("password"))
                {
                    if (r["oldpassword"] != me.Password)
                    {
                        return Fail(2, "The old password does not match.");
                    }
                    if (!r.Has("password"))
                    {
                        return Fail(3, "The new password is empty.");
                    }
                    me.Password = r["password"];
                }
                return UpdateProfile(me, r);
            }
            string name = r.Any("username", "user");
            if (name.Length == 0 || !r.Has("password") || !r.Has("email"))
            {
                return Fail(3, "User name, password and e-mail are required.");
            }
            if (Store.FindUser(name) != null || Store.FindUser(r["email"]) != null)
            {
                return Fail(2, "The user name or e-mail is already in use.");
            }
            var u = Store.AddUser(name, r["password"], r["email"]);
            u.DeviceId = r["DeviceID"];
            return Ok().Add("CUSTOMERID", u.Id).Add("NEEDCONFIRM", false);
        }

        /// <summary>Sets the e-mail and the profile fields sent.</summary>
        Answer UpdateProfile(User me, Req r)
        {
            if (r.Has("email"))
            {
                me.Email = r["email"];
            }
            foreach (var k in new[] { "firstname", "lastname", "addressline1", "addressline2", "city", "stateID", "zip", "countryID", "homePhoneNumber", "cellPhoneNumber", "site" })
                if (r.P.ContainsKey(k))
                {
                    me.Profile[k.ToLowerInvariant()] = r[k];
                }
            Store.Dirty = true;
            return Ok();
        }

        /// <summary>APIUpdateCustInfo.aspx updates the caller's profile.</summary>
        Answer UpdateCustInfo(Req r) => UpdateProfile(r.User, r);

        Answer CustomerInfo(Req r)
        {
            var u = r.User;
            string P(string k) => u.Profile.TryGetValue(k, out var v) ? v : "";
            return Ok().Add("CUSTOMERID", u.Id).Add("USERNAME", u.Name).Add("PASSWORD", u.Password).Add("EMAIL", u.Email)
                .Add("FIRSTNAME", P("firstname")).Add("LASTNAME", P("lastname")).Add("ADDRESSLINE1", P("addressline1"))
                .Add("ADDRESSLINE2", P("addressline2")).Add("CITY", P("city")).Add("STATEID", P("stateid")).Add("ZIP", P("zip"))
                .Add("COUNTRYID", P("countryid")).Add("HOMEPHONENUMBER", P("homephonenumber")).Add("CELLPHONENUMBER", P("cellphonenumber"))
                .Add("REFERALID", "").Add("USERTYPE", u.UserType).Add("PARENTID", u.ParentId).Add("CREATEDTIME", u.Created);
        }

        /// <summary>Password type 0 or 1 (or none) is the logon password; other types are kept apart
        /// and start equal to the logon password.</summary>
        static bool IsLogonType(string type) => type is "" or "0" or "1";

        static string PasswordOf(User u, string type) =>
            IsLogonType(type) ? u.Password : u.Passwords.TryGetValue(type, out var p) ? p : u.Password;

        Answer UpdatePassword(Req r)
        {
            string type = r["type"];
            if (PasswordOf(r.User, type) != r["OldPassword"])
            {
                return Fail(2, "The old password does not match.");
            }
            if (!r.Has("NewPassword"))
            {
                return Fail(3, "The new password is too weak.");
            }
            if (IsLogonType(type))
            {
                r.User.Password = r["NewPassword"];
            }
            else
            {
                r.User.Passwords[type] = r["NewPassword"];
            }
            Store.Dirty = true;
            return Ok();
        }

        Answer ComparePassword(Req r) =>
            PasswordOf(r.User, r["type"]) == r["password"] ? Ok() : Fail(2, "The password does not match.");

        Answer AccountBalance(Req r)
        {
            var u = r.User;
            return Ok().Add("CUSTOMERID", u.Id).Add("MAXSPACE", u.MaxSpace).Add("FILESPACEUSED", Store.Used(u.Id))
                .Add("MAXDOWNLOADBYTES", 0).Add("USEDDOWNLOADBYTES", 0).Add("CASHBALANCE", 0.0).Add("SVCCOUPONBALANCE", 0.0).Add("CREDITLINE", 0.0);
        }

        /// <summary>Quota of the space a path lies in: the caller's own, or the owner's for a shared path.</summary>
        Answer StorageSpace(Req r)
        {
            var t = Resolve(r.User, r["folderpath"]);
            var owner = t?.Owner ?? r.User;
            return Ok().Add("MAXSPACE", owner.MaxSpace).Add("FILESPACEUSED", Store.Used(owner.Id));
        }

        /// <summary>setting.aspx: third-party SSO is off here; the newest client version is the one the
        /// caller runs, so no update is offered.</summary>
        Answer Setting(Req r)
        {
            string v = r.Has("version") ? r["version"] : "0.0.0.0";
            return Ok().Add("ENABLETHIRDSSO", false).Add("=DMT_WIN32", v).Add("=DMT_WIN32" + v, "");
        }

        Answer VerifyDevice(Req r)
        {
            if (!r.Has("DeviceID"))
            {
                return Fail(3, "A device is required.");
            }
            r.User.DeviceId = r["DeviceID"];
            r.Session.DeviceId = r["DeviceID"];
            Store.Dirty = true;
            return Ok();
        }
    }
}
