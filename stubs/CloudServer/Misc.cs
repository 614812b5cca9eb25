/*
 * Stand-in for the cloud server; not the real service.
 * The rest: encryption keys, remote-desktop devices, group members, the caller's contact groups and
 * contacts, e-mail, app-store comments, and plain stand-ins for billing and cameras. A store purchase
 * always answers unpaid and licence allocation always refuses; there are no cameras.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace CloudStub
{
    public partial class CloudServer
    {
        void MapMisc()
        {
            Map("/API/Camera/GetEncryptionKey.aspx", EncryptionKey);
            Map("/api/DRD/GetDeviceAuthCode.aspx", DeviceAuthCode);
            Map("/api/DRD/UpdateDeviceInfo.aspx", UpdateDeviceInfo);
            Map("/api/drd/VerfiyDevicePermission.aspx", VerifyDevicePermission);
            Map("/api/drd/event/LogEvent.aspx", r => Record(r, "drd-event", r["viewerID"], r["status"], r["deviceID"]));
            Map("/api/group/GroupMemberList.aspx", GroupMembers);
            Map("/api/contact/GetContactGroups.aspx", ContactGroups);
            Map("/api/contact/getcontacts.aspx", Contacts);
            Map("/api/msg/sendemail.aspx", r => r.Has("recipients") ? Record(r, "email", r["recipients"], r["subject"], r["msgBody"]) : Fail(2, "No recipients."));
            Map("/api/appstore/postcomments.aspx", r => Record(r, "comment", r["Rating"], r["Alias"], r["comments"]));
            Map("/api/appStore/DoneStoreComments.aspx", r => { r.User.StoreCommentsDone = true; Store.Dirty = true; return Ok(); });
            Map("/api/appStore/CheckStoreComments.aspx", r => Ok().Add("ISDONE", r.User.StoreCommentsDone));
            Map("/API/Secure/PurchaseOnWPStore.aspx", Purchase);
            Map("/api/secure/purchaseonwin8.aspx", Purchase);
            Map("/api/camera/AllocateLicense.aspx", r => r.Has("CameraName") ? Fail(4, "Failed to associate the licence: no licence server.") : Fail(2, "No camera name."));
            Map("/api/camera/DeallocateLicense.aspx", r => Fail(5, "The licence does not match the camera."));
            Map("/api/camera/GetCameraLicenses.aspx", r => Ok());
            Map("/API/Camera/GetCameraAccountBalanceForMobile.aspx", CameraBalance);
            Map("/API/Camera/Settings.aspx", CameraSettings);
            Map("/api/camera/getcameras.aspx", r => Ok());
            Map("/api/camera/GetCameraProperty.aspx", r => r.Has("Camerapath") ? Fail(4, "The camera does not exist.") : Fail(2, "No camera path."));
        }

        /// <summary>Keeps a message (e-mail, comment, device event) that this server does not deliver.</summary>
        Answer Record(Req r, string kind, string to, string subject, string body)
        {
            Store.Data.Messages.Add(new Message { FromId = r.User.Id, Kind = kind, To = to, Subject = subject, Body = body, Time = DateTime.UtcNow });
            Store.Dirty = true;
            return Ok();
        }

        /// <summary>The caller's key pair, made on first use (RSA, base64 PKCS#1).</summary>
        Answer EncryptionKey(Req r)
        {
            var u = r.User;
            if (u.PrivateKey == null)
            {
                using var rsa = RSA.Create(2048);
                u.PrivateKey = Convert.ToBase64String(rsa.ExportRSAPrivateKey());
                u.PublicKey = Convert.ToBase64String(rsa.ExportRSAPublicKey());
                Store.Dirty = true;
            }
            return Ok().Add("PRIVATEKEY", u.PrivateKey).Add("PUUBLICKEY", u.PublicKey);
        }

        Device DeviceOf(Req r)
        {
            var d = Store.Data.Devices.FirstOrDefault(x => x.ClientId == r["ClientID"] && x.UserId == r.User.Id);
            if (d == null)
            {
                d = new Device { ClientId = r["ClientID"], UserId = r.User.Id, AuthCode = RandomNumberGenerator.GetInt32(100000000, 999999999).ToString() };
                Store.Data.Devices.Add(d);
            }
            d.Updated = DateTime.UtcNow;
            Store.Dirty = true;
            return d;
        }

        Answer DeviceAuthCode(Req r)
        {
            if (!r.Has("ClientID"))
            {
                return Fail(2, "No client ID.");
            }
            var d = DeviceOf(r);
            d.Name = r["DeviceName"];
            d.Descr = r["Descr"];
            return Ok().Add("AUTHCODE", d.AuthCode);
        }

        Answer UpdateDeviceInfo(Req r)
        {
            if (!r.Has("ClientID"))
            {
                return Fail(2, "No client ID.");
            }
            var d = DeviceOf(r);
            d.Name = r["DeviceName"];
            d.Descr = r["DeviceDescr"];
            return Ok();
        }

        /// <summary>A device may reach another when both are registered to the user of SrcSesID.</summary>
        Answer VerifyDevicePermission(Req r)
        {
            var src = Store.Data.Devices.FirstOrDefault(d => d.AuthCode == r["SrcAuthCode"]);
            var dst = Store.Data.Devices.FirstOrDefault(d => d.AuthCode == r["DstAuthCode"]);
            var ses = Store.FindSession(r["SrcSesID"]);
            return src != null && dst != null && ses != null && src.UserId == ses.UserId && dst.UserId == ses.UserId
                ? Ok() : Fail(2, "The device may not be reached.");
        }

        /// <summary>The users of the caller's group: the group's head and everyone under it.</summary>
        Answer GroupMembers(Req r)
        {
            long g = Store.GroupOf(r.User);
            return Ok().AddList(Store.Data.Users.Where(u => Store.GroupOf(u) == g).OrderBy(u => u.Id)
                .Select(u => new (string, object)[] { ("CUSTOMERID", u.Id), ("USERNAME", u.Name), ("EMAIL", u.Email), ("PARENTID", u.ParentId), ("SUBGROUPID", 0) }).ToList());
        }

        Answer ContactGroups(Req r) =>
            Ok().AddList(Store.Data.ContactGroups.Where(g => g.UserId == r.User.Id).OrderBy(g => g.Id)
                .Select(g => new (string, object)[] { ("CONTACTGROUPID", g.Id), ("CONTACTGROUPNAME", g.Name) }).ToList());

        /// <summary>The caller's contacts in the group contactGroupID (all of them without one).</summary>
        Answer Contacts(Req r) =>
            Ok().AddList(Store.Data.Contacts.Where(c => c.UserId == r.User.Id && (!r.Has("contactGroupID") || c.GroupId == r.Long("contactGroupID"))).OrderBy(c => c.Id)
                .Select(c => new (string, object)[]
                {
                    ("CONTACTID", c.Id), ("EMAIL", c.Email), ("FIRSTNAME", c.FirstName), ("LASTNAME", c.LastName), ("ADDRESSLINE1", c.Address1),
                    ("ADDRESSLINE2", c.Address2), ("CITY", c.City), ("STATEID", c.StateId), ("ZIP", c.Zip), ("COUNTRYID", c.CountryId),
                    ("HOMEPHONE", c.HomePhone), ("CELLPHONE", c.CellPhone), ("WORKPHONE", c.WorkPhone), ("COMPANYNAME", c.Company),
                    ("CREATETIME", c.Created), ("NOTE", c.Note), ("PHOTOID", c.PhotoId)
                }).ToList());

        Answer Purchase(Req r) => Fail(2, "The purchase is not paid: this server takes no payments.");

        Answer CameraBalance(Req r) =>
            Ok().Add("NAME", r.User.Name).Add("EMAIL", r.User.Email).Add("USERTYPE", r.User.UserType).Add("LICENCESUM", 0).Add("LICENCEUSED", 0)
                .Add("CASH", 0.0).Add("PASTDUE", false).Add("ISFREEPLAN", true).Add("EXPIRATIONDATE", "").Add("USERTYPEWITHTRIAL", r.User.UserType);

        Answer CameraSettings(Req r) =>
            Ok().Add("FTPHOSTING", "").Add("PORT", "").Add("STEAMINGAPI", "").Add("THUMBNAILAPI", "").Add("AUTODETECTCAMERA", false)
                .Add("TURNSERVERIPADDRESS", "").Add("PAIDUSERP2PLIVEDURATION", 0).Add("FREEUSERP2PLIVEDURATION", 0)
                .Add("PAIDUSERLIVEDURATION", 0).Add("FREEUSERLIVEDURATION", 0).Add("RELAYSERVER", "").Add("ENABLEWEBRTC", false)
                .Add("USERLICENSEBOUND", true);
    }
}
