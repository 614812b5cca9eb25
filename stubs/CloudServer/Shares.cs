/*
 * Stand-in for the cloud server; not the real service.
 * Shares and publish links: create and edit a share of a folder or file to named users (user names or
 * e-mails, separated by , ; | or spaces), to all members of the owner's group, or re-share a received
 * share; list, inspect and delete them. A publish link makes a file downloadable without logon at
 * /file/df.aspx/publish/<owner>/<path>.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CloudStub
{
    public partial class CloudServer
    {
        void MapShares()
        {
            Map("/API/share/EditShare.aspx", EditShare);
            Map("/api/Share/DeleteShare.aspx", DeleteShare);
            Map("/api/share/getsharedetails.aspx", ShareDetails);
            Map("/api/Share/GetShareListDetail.aspx", ShareList);
            Map("/api/Share/GetShareMoreInfo.aspx", ShareMoreInfo);
            Map("/API/share/GetPublishURL.aspx", PublishUrl);
            Map("/api/share/GetALink.aspx", CreateLink);
            Map("/api/share/getgallerycatalog.aspx", r => Ok().Add("CATEGORYID", 0));
            Map("/api/file/isfulltextindexed.aspx", r => Ok().Add("ISFULLTEXTINDEXED", false));
        }

        /// <summary>How a user reaches a node: as its owner, or through a share the user receives.</summary>
        Target TargetOfNode(User u, Node n)
        {
            if (n == null)
            {
                return null;
            }
            if (n.OwnerId == u.Id)
            {
                return new Target { Owner = u, Path = n.Path, Perm = PermFull };
            }
            foreach (var s in SharesFor(u))
            {
                var root = Store.GetById(s.NodeId);
                if (root != null && root.OwnerId == n.OwnerId && Store.IsUnder(n.Path, root.Path))
                {
                    var owner = Store.GetUser(n.OwnerId);
                    return Resolve(u, "\\\\" + owner.Name + "\\" + ShareFolderName(s) + n.Path.Substring(root.Path == "\\" ? 0 : root.Path.Length));
                }
            }
            return null;
        }

        bool Manages(Share s, User u) => s.CreatorId == u.Id || s.OwnerId == u.Id;

        /// <summary>The share's path as the user sees it.</summary>
        string SharePath(Share s, User u)
        {
            var n = Store.GetById(s.NodeId);
            var t = TargetOfNode(u, n);
            return t == null ? "" : t.ToClient(n.Path);
        }

        string ShareUsers(Share s) => s.AllMembers ? "ALL_MEMBERS" : s.ToGroup ? "GROUP_MEMBERS" : s.Users;

        /// <summary>EditShare.aspx: shareID 0 (or none) creates a share of folderPath / folderID, another
        /// id edits that share; only the fields sent change. Answers SHAREID.</summary>
        Answer EditShare(Req r)
        {
            var me = r.User;
            Share s = null;
            if (r.Long("shareID") > 0)
            {
                s = Store.Data.Shares.FirstOrDefault(x => x.Id == r.Long("shareID") && !x.IsPublish);
                if (s == null || !Manages(s, me))
                {
                    return Fail(2, "The share does not exist.");
                }
            }
            Target t = null;
            if (r.Has("folderPath"))
            {
                t = Resolve(me, r["folderPath"]);
            }
            if (NodeOf(t) == null && r.Long("folderID") > 0)
            {
                t = TargetOfNode(me, Store.GetById(r.Long("folderID")));
            }
            var n = NodeOf(t);
            if (s == null)
            {
                if (n == null)
                {
                    return Fail(4, "The folder does not exist.");
                }
                if (t.Share != null && t.Share.Reshare <= 0)
                {
                    return Fail(5, "This share may not be shared again.");
                }
                s = new Share { OwnerId = n.OwnerId, CreatorId = me.Id, NodeId = n.Id, Created = DateTime.UtcNow, ParentShareId = t.Share?.Id ?? 0 };
            }
            string users = r.P.ContainsKey("users") ? r["users"] : s.Users;
            bool all = r.P.ContainsKey("isShareToAllMembers") ? r.Flag("isShareToAllMembers") : s.AllMembers;
            bool group = r.P.ContainsKey("shareToGroup") ? r.Flag("shareToGroup") : s.ToGroup;
            if (users is "ALL_MEMBERS" or "GROUP_MEMBERS")
            {
                users = "";
            }
            if (Recipients(users).Any(u => u == null))
            {
                return Fail(6, "A recipient is not a user of this service.");
            }
            string name = r.Has("shareName") ? r["shareName"] : s.Name.Length > 0 ? s.Name : Store.GetById(s.NodeId).Name;
            if (name.Length == 0)
            {
                name = me.Name;
            }
            if (Store.Data.Shares.Any(x => x != s && !x.IsPublish && x.CreatorId == me.Id && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return Fail(3, "A share of that name exists.");
            }
            s.Name = name;
            s.Users = users;
            s.AllMembers = all;
            s.ToGroup = group;
            if (r.P.ContainsKey("shareDescr"))
            {
                s.Descr = r["shareDescr"];
            }
            if (r.P.ContainsKey("sharepassword"))
            {
                s.Password = r["sharepassword"];
            }
            if (r.P.ContainsKey("searchable"))
            {
                s.Searchable = r["searchable"];
            }
            if (r.Has("permissionID"))
            {
                s.Permission = r.Dbl("permissionID");
            }
            var parent = Store.Data.Shares.FirstOrDefault(x => x.Id == s.ParentShareId);
            if (parent != null)
            {
                s.Permission = Math.Min(s.Permission, parent.Permission);
            }
            if (r.P.ContainsKey("SendChgNotification"))
            {
                s.ChgNotify = r.Flag("SendChgNotification");
            }
            if (r.P.ContainsKey("filters"))
            {
                s.Filters = r["filters"];
            }
            if (r.P.ContainsKey("DisableComment"))
            {
                s.DisableComment = r["DisableComment"];
            }
            if (r.P.ContainsKey("AccessLog"))
            {
                s.AccessLog = r["AccessLog"];
            }
            if (r.P.ContainsKey("ResharePermission"))
            {
                s.Reshare = r.Long("ResharePermission");
            }
            if (r.P.ContainsKey("expirationDate"))
            {
                s.Expiration = r["expirationDate"];
            }
            if (r.P.ContainsKey("catID"))
            {
                s.CatId = (int)r.Long("catID");
            }
            if (r.P.ContainsKey("subCatID"))
            {
                s.SubCatId = (int)r.Long("subCatID");
            }
            if (r.P.ContainsKey("pricePerFile"))
            {
                s.Price = r.Dbl("pricePerFile");
            }
            s.Modified = DateTime.UtcNow;
            if (s.Id == 0)
            {
                s.Id = Store.NewId();
                Store.Data.Shares.Add(s);
            }
            Store.Dirty = true;
            return Ok().Add("SHAREID", s.Id);
        }

        Answer DeleteShare(Req r)
        {
            var s = Store.Data.Shares.FirstOrDefault(x => x.Id == r.Long("ShareID"));
            if (s == null)
            {
                return Fail(3, "ShareID is invalid.");
            }
            if (!Manages(s, r.User))
            {
                return Fail(2, "Failed to delete.");
            }
            Store.Data.Shares.RemoveAll(x => x == s || x.ParentShareId == s.Id);
            Store.Dirty = true;
            return Ok();
        }

        /// <summary>A share the caller manages or receives.</summary>
        Share ShareFor(Req r, string key)
        {
            var s = Store.Data.Shares.FirstOrDefault(x => x.Id == r.Long(key));
            return s != null && (Manages(s, r.User) || Visible(s, r.User)) ? s : null;
        }

        Answer ShareDetails(Req r)
        {
            var s = ShareFor(r, "ShareID");
            if (s == null)
            {
                return Fail(2, "The share does not exist.");
            }
            return Ok().Add("SHARENAME", s.Name).Add("SHAREDESCR", s.Descr).Add("SHAREPASSWORD", s.Password).Add("SEARCHABLE", s.Searchable)
                .Add("USERS", ShareUsers(s)).Add("CATID", s.CatId).Add("SUBCATID", s.SubCatId).Add("PRICEPERFILE", s.Price)
                .Add("FOLDERID", s.NodeId).Add("PERMISSIONID", s.Permission).Add("ISSHARETOALLMEMBER", s.AllMembers ? "Y" : "N")
                .Add("FOLDERPATH", SharePath(s, r.User)).Add("SHARECHGNOTIFICATION", s.ChgNotify)
                .Add("ENANBLECOMMENTS", !(s.DisableComment is "Y" or "y" || string.Equals(s.DisableComment, "true", StringComparison.OrdinalIgnoreCase)));
        }

        (string, object)[] ShareRecord(Share s, User u)
        {
            var n = Store.GetById(s.NodeId);
            var exp = ParseDate(s.Expiration);
            return new (string, object)[]
            {
                ("SHAREID", s.Id), ("SHARENAME", s.Name), ("SHAREDESCR", s.Descr), ("SHAREPASSWORD", s.Password), ("VISITNUM", s.Visits),
                ("CREATETIME", s.Created), ("MODIFYTIME", s.Modified), ("USERS", ShareUsers(s)), ("CATID", s.CatId), ("SUBCATID", s.SubCatId),
                ("PRICEPERFILE", s.Price), ("SEARCHABLE", s.Searchable), ("OBJID", s.NodeId), ("OBJTYPEID", n != null && n.IsFolder ? 0 : 1),
                ("PERMISSIONID", s.Permission), ("ACCESSTIMES", s.Visits), ("OBJPATH", SharePath(s, u)),
                ("SHARESTATUS", exp != DateTime.MinValue && exp < DateTime.UtcNow ? "Expired" : "Active"), ("SHARECHGNOTIFICATION", s.ChgNotify ? 1 : 0),
                ("FILTERS", s.Filters), ("RESHARE", s.Reshare), ("CREATORID", s.CreatorId), ("CUSTOMERID", s.OwnerId),
                ("DISABLECOMMENT", s.DisableComment), ("EXPIRATIONDATE", s.Expiration)
            };
        }

        /// <summary>The shares the caller made, and its publish links when IncludePublishFile=true.</summary>
        Answer ShareList(Req r) =>
            Ok().AddList(Store.Data.Shares.Where(s => Manages(s, r.User) && (!s.IsPublish || r.Flag("IncludePublishFile")))
                .OrderBy(s => s.Id).Select(s => ShareRecord(s, r.User)).ToList());

        Answer ShareMoreInfo(Req r)
        {
            var s = ShareFor(r, "shareID");
            if (s == null)
            {
                return Fail(2, "The share does not exist.");
            }
            return Ok().Add("SHAREPASSWORD", s.Password).Add("USERS", ShareUsers(s)).Add("RESHARE", s.Reshare).Add("FOLDERPATH", SharePath(s, r.User));
        }

        /// <summary>The publish link of the caller's own file or folder at path, made on first use.</summary>
        Share Publish(Req r, out string url, out Answer error)
        {
            url = null;
            error = null;
            var t = Resolve(r.User, r.Any("Path", "path"));
            var n = NodeOf(t);
            if (n == null) { error = Fail(2, "The path does not exist."); return null; }
            if (t.Share != null) { error = Fail(4, "Only the owner can publish."); return null; }
            var s = Store.Data.Shares.FirstOrDefault(x => x.IsPublish && x.NodeId == n.Id);
            if (s == null)
            {
                s = new Share { Id = Store.NewId(), IsPublish = true, OwnerId = n.OwnerId, CreatorId = r.User.Id, NodeId = n.Id, Name = n.Name, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
                Store.Data.Shares.Add(s);
            }
            url = $"http://{r.Host}/file/df.aspx/publish/{Uri.EscapeDataString(t.Owner.Name)}" +
                string.Concat(n.Path.Split('\\', StringSplitOptions.RemoveEmptyEntries).Select(p => "/" + Uri.EscapeDataString(p)));
            return s;
        }

        Answer PublishUrl(Req r)
        {
            var s = Publish(r, out string url, out var error);
            return s == null ? error : Ok().Add("SHAREID", s.Id).Add("PUBLISHURL", url);
        }

        Answer CreateLink(Req r)
        {
            var s = Publish(r, out string url, out var error);
            return s == null ? error : Ok().AddList(new List<(string, object)[]> { ShareRecord(s, r.User) }).Add("PUBLISHURL", url);
        }
    }
}
