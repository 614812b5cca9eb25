/*
 * Stand-in for the cloud server; not the real service.
 * Files and folders: listing, search, details, create, rename, delete, copy and move, block-wise
 * upload with resume, download, published downloads and drop boxes.
 * A client path is either the caller's own ("\docs\a.txt") or shared space: "\\" lists the owners who
 * share with the caller, "\\owner" that owner's shares, "\\owner\<shared folder name>\..." their content.
 * Permission values are the client's (x10 = PermissionLevel): 7 full, 6.5 upload and edit, 6 upload
 * and add, 1 and up read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace CloudStub
{
    /// <summary>Where a client path points: an owner's path, and the share it is seen through.</summary>
    public sealed class Target
    {
        public User Owner;
        public string Path;
        public double Perm;
        public Share Share;
        /// <summary>Client path of the share's folder, and that folder's owner path.</summary>
        public string ClientRoot, OwnerRoot;
        /// <summary>"\\" (all owners) or "\\owner" (one owner's shares): folders that do not exist.</summary>
        public bool Virtual;

        /// <summary>The client path of an owner path, in the letter case the client used for the part it named.</summary>
        public string ToClient(string ownerPath)
        {
            if (Share == null)
            {
                return ClientRoot != null && ClientRoot != "\\" && Store.IsUnder(ownerPath, ClientRoot) ? ClientRoot + ownerPath.Substring(ClientRoot.Length) : ownerPath;
            }
            string rest = OwnerRoot == "\\" ? ownerPath : ownerPath.Substring(OwnerRoot.Length);
            return ClientRoot + (rest == "\\" ? "" : rest);
        }
    }

    sealed class PartFile
    {
        public long Total;
        public MemoryStream Data = new MemoryStream();
        public List<(long start, long end)> Ranges = new List<(long, long)>();

        public long Covered()
        {
            long sum = 0, reach = 0;
            foreach (var (s, e) in Ranges.OrderBy(x => x.start))
            {
                long from = Math.Max(s, reach);
                if (e > from) { sum += e - from; reach = e; }
            }
            return sum;
        }
    }

    public partial class CloudServer
    {
        const double PermRead = 1, PermAdd = 6, PermEdit = 6.5, PermFull = 7;
        static readonly char[] BadNameChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        readonly Dictionary<string, PartFile> parts = new Dictionary<string, PartFile>();

        void MapFiles()
        {
            Map("/API/file/GetFolderFileList.aspx", ListFolder);
            Map("/API/file/Search.aspx", Search);
            Map("/API/file/getfiledetail.aspx", FileDetail);
            Map("/API/file/getfolderdetail.aspx", FolderDetail);
            Map("/API/file/neweditfolder.aspx", NewEditFolder);
            Map("/API/file/EditFile.aspx", EditFile);
            Map("/API/file/deletepaths.aspx", DeletePaths);
            Map("/API/file/Copy.aspx", CopyMove);
            Map("/API/file/Upload.aspx", Upload);
            Map("/API/file/Upload_dropbox.aspx", UploadDropBox);
            Map("/file/df.aspx", Download);
            Map("/api/file/getdropboxlist.aspx", DropBoxList);
            Map("/api/file/GetDropboxURL.aspx", CreateDropBox);
        }

        // ---- resolving paths

        bool Visible(Share s, User u)
        {
            if (s.IsPublish || s.OwnerId == u.Id)
            {
                return false;
            }
            var exp = ParseDate(s.Expiration);
            if (exp != DateTime.MinValue && exp < DateTime.UtcNow)
            {
                return false;
            }
            if (s.AllMembers || s.ToGroup)
            {
                return Store.GroupOf(Store.GetUser(s.OwnerId)) == Store.GroupOf(u);
            }
            return Recipients(s.Users).Any(x => x?.Id == u.Id);
        }

        /// <summary>The users a share's recipient list names; null for a name no user has.</summary>
        IEnumerable<User> Recipients(string users) =>
            (users ?? "").Split(new[] { ',', ';', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(Store.FindUser);

        string ShareFolderName(Share s)
        {
            var n = Store.GetById(s.NodeId);
            return n == null || n.Path == "\\" ? s.Name : n.Name;
        }

        IEnumerable<Share> SharesFor(User u) => Store.Data.Shares.Where(s => Visible(s, u));

        /// <summary>Resolves a client path for a user; null when a shared path leads nowhere.</summary>
        Target Resolve(User u, string clientPath)
        {
            string p = (clientPath ?? "").Replace('/', '\\').Trim();
            if (!p.StartsWith("\\\\"))
            {
                return new Target { Owner = u, Path = Store.Norm(p), Perm = PermFull, ClientRoot = Store.Norm(p) };
            }
            var seg = p.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var owner = seg.Length > 0 ? Store.FindUser(seg[0]) : null;
            if (seg.Length == 0)
            {
                return new Target { Virtual = true, Path = "\\\\", Perm = PermRead };
            }
            if (owner == null)
            {
                return null;
            }
            if (seg.Length == 1)
            {
                return new Target { Virtual = true, Owner = owner, Path = "\\\\" + owner.Name, Perm = PermRead };
            }
            var share = SharesFor(u).FirstOrDefault(s => s.OwnerId == owner.Id && string.Equals(ShareFolderName(s), seg[1], StringComparison.OrdinalIgnoreCase));
            var node = share == null ? null : Store.GetById(share.NodeId);
            if (node == null)
            {
                return null;
            }
            string path = Store.Norm(node.Path + "\\" + string.Join("\\", seg.Skip(2)));
            return new Target { Owner = owner, Path = path, Perm = share.Permission, Share = share, ClientRoot = "\\\\" + seg[0] + "\\" + seg[1], OwnerRoot = node.Path };
        }

        Node NodeOf(Target t) => t == null || t.Virtual ? null : Store.Get(t.Owner.Id, t.Path);

        bool LockedByOther(Target t, User u)
        {
            var l = Store.FindLock(t.Owner.Id, t.Path);
            return l != null && l.LockedById != u.Id;
        }

        static int Depth(string p) => p == "\\" ? 0 : p.Count(c => c == '\\');

        static bool BadName(string name) => string.IsNullOrWhiteSpace(name) || name.IndexOfAny(BadNameChars) >= 0 || name == "." || name == "..";

        (string, object)[] Record(Target t, Node n)
        {
            string cp = t.ToClient(n.Path);
            long shareId = t.Share?.Id ?? Store.Data.Shares.FirstOrDefault(s => !s.IsPublish && s.NodeId == n.Id)?.Id ?? 0;
            var kids = n.IsFolder ? Store.Children(n.OwnerId, n.Path).ToList() : new List<Node>();
            return new (string, object)[]
            {
                ("OBJPATH", cp), ("OBJID", n.Id), ("OBJNAME", cp.Substring(cp.LastIndexOf('\\') + 1)),
                ("OBJTYPE", n.IsFolder ? 0 : 1), ("OBJSIZE", Store.FolderSize(n)),
                ("SUBFILESCOUNT", kids.Count(k => !k.IsFolder)), ("SUBFOLDERSCOUNT", kids.Count(k => k.IsFolder)),
                ("MODIFYTIME", n.Modified), ("SHAREID", shareId), ("PERMISSIONID", t.Perm), ("MD5CODE", n.Md5),
                ("CREATEID", n.CreatorId), ("CREATETIME", n.Created)
            };
        }

        /// <summary>The folder's own record carries the path exactly as asked, which is how the client
        /// tells it from the items.</summary>
        static List<(string, object)[]> Self(List<(string, object)[]> recs, string asked)
        {
            recs[0][0] = ("OBJPATH", asked);
            return recs;
        }

        static (string, object)[] VirtualRecord(string path, string name, long id, DateTime time) => new (string, object)[]
        {
            ("OBJPATH", path), ("OBJID", id), ("OBJNAME", name), ("OBJTYPE", 0), ("OBJSIZE", 0), ("SUBFILESCOUNT", 0),
            ("SUBFOLDERSCOUNT", 0), ("MODIFYTIME", time), ("SHAREID", 0), ("PERMISSIONID", PermRead), ("MD5CODE", ""),
            ("CREATEID", 0), ("CREATETIME", time)
        };

        /// <summary>The records of the shared-space folders "\\" and "\\owner".</summary>
        List<(string, object)[]> VirtualList(User u, Target t)
        {
            var recs = new List<(string, object)[]> { VirtualRecord(t.Path, t.Owner?.Name ?? "", t.Owner?.Id ?? 0, DateTime.UtcNow) };
            var shares = SharesFor(u).ToList();
            if (t.Owner == null)
            {
                foreach (var o in shares.Select(s => s.OwnerId).Distinct().Select(Store.GetUser))
                    recs.Add(VirtualRecord("\\\\" + o.Name, o.Name, o.Id, o.Created));
            }
            else
            {
                foreach (var s in shares.Where(s => s.OwnerId == t.Owner.Id))
                {
                    var st = Resolve(u, "\\\\" + t.Owner.Name + "\\" + ShareFolderName(s));
                    var n = NodeOf(st);
                    if (n != null)
                    {
                        recs.Add(Record(st, n));
                    }
                }
            }
            return recs;
        }

        // ---- listing, search, details

        Answer ListFolder(Req r)
        {
            var t = Resolve(r.User, r["parentpath"]);
            if (t == null)
            {
                return Fail(3, "The folder does not exist.");
            }
            if (t.Virtual)
            {
                return Ok().AddList(Self(VirtualList(r.User, t), r["parentpath"]));
            }
            var n = NodeOf(t);
            if (n == null || !n.IsFolder)
            {
                return Fail(3, "The folder does not exist.");
            }
            var since = ParseDate(r["lastModifyTimeInUTC"]);
            if (since != DateTime.MinValue && n.Modified <= since)
            {
                return Fail(5, "Folder not modified.");
            }
            int levels = Math.Max(1, (int)r.Long("recursive") + 1), max = r.Has("fetchNumber") ? (int)r.Long("fetchNumber") : int.MaxValue;
            var recs = new List<(string, object)[]> { Record(t, n) };
            var found = Store.Descendants(t.Owner.Id, n.Path)
                .Where(d => Depth(d.Path) - Depth(n.Path) <= levels)
                .OrderBy(d => Depth(d.Path)).ThenBy(d => d.IsFolder ? 0 : 1).ThenBy(d => d.Path, StringComparer.OrdinalIgnoreCase);
            recs.AddRange(found.Take(max).Select(d => Record(t, d)));
            var a = Ok().AddList(Self(recs, r["parentpath"]));
            a.Zip = r.Flag("wellanozip");
            return a;
        }

        /// <summary>Names under a folder (all levels) that contain objName, or match it when it has * or ?.
        /// The folder itself comes first, as in a listing; in "\\" or "\\owner" every share below is searched.</summary>
        Answer Search(Req r)
        {
            var t = Resolve(r.User, r["parentPath"]);
            var n = NodeOf(t);
            if (t == null || !t.Virtual && (n == null || !n.IsFolder))
            {
                return Fail(3, "The folder does not exist.");
            }
            string q = r["objName"];
            var rx = q.IndexOfAny(new[] { '*', '?' }) >= 0
                ? new Regex("^" + Regex.Escape(q).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase) : null;
            bool Match(Node d) => rx != null ? rx.IsMatch(d.Name) : d.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
            var recs = new List<(string, object)[]> { t.Virtual ? VirtualRecord(t.Path, "", 0, DateTime.UtcNow) : Record(t, n) };
            var roots = !t.Virtual ? new[] { t } : SharesFor(r.User).Where(s => t.Owner == null || s.OwnerId == t.Owner.Id)
                .Select(s => Resolve(r.User, "\\\\" + Store.GetUser(s.OwnerId).Name + "\\" + ShareFolderName(s))).ToArray();
            foreach (var root in roots)
            {
                var top = NodeOf(root);
                if (top == null)
                {
                    continue;
                }
                if (t.Virtual && Match(top))
                {
                    recs.Add(Record(root, top));
                }
                if (top.IsFolder)
                {
                    recs.AddRange(Store.Descendants(root.Owner.Id, top.Path).Where(Match)
                        .OrderBy(d => d.Path, StringComparer.OrdinalIgnoreCase).Select(d => Record(root, d)));
                }
            }
            return Ok().AddList(Self(recs, r["parentPath"]));
        }

        Answer FileDetail(Req r)
        {
            var t = Resolve(r.User, r["filePath"]);
            var n = NodeOf(t);
            if (n == null || n.IsFolder)
            {
                return Fail(2, "The file does not exist.");
            }
            return Ok().Add("FILEID", n.Id).Add("CUSTOMERID", n.OwnerId).Add("FILENAME", n.Name).Add("FILECAPTION", n.Caption)
                .Add("FILEDESCR", n.Descr).Add("CREATETIME", n.Created).Add("MODIFYTIME", n.Modified).Add("FILESIZE", n.Size)
                .Add("PHOTOWIDTH", 0).Add("PHOTOHEIGHT", 0).Add("CREATORID", n.CreatorId).Add("MD5CODE", n.Md5).Add("PERMISSION", t.Perm);
        }

        Answer FolderDetail(Req r)
        {
            var t = Resolve(r.User, r["folderPath"]);
            if (t != null && t.Virtual)
            {
                return Ok().Add("FOLDERID", t.Owner?.Id ?? 0).Add("CUSTOMERID", t.Owner?.Id ?? 0).Add("FOLDERNAME", t.Owner?.Name ?? "")
                    .Add("FOLDERCAPTION", "").Add("FOLDERDESCR", "").Add("CREATETIME", DateTime.UtcNow).Add("MODIFYTIME", DateTime.UtcNow)
                    .Add("FOLDERSIZE", 0).Add("CREATORID", 0).Add("SUBFILESCOUNT", 0).Add("SUBFOLDERSCOUNT", VirtualList(r.User, t).Count - 1)
                    .Add("PERMISSIONID", PermRead);
            }
            var n = NodeOf(t);
            if (n == null || !n.IsFolder)
            {
                return Fail(2, "The folder does not exist.");
            }
            var kids = Store.Children(n.OwnerId, n.Path).ToList();
            return Ok().Add("FOLDERID", n.Id).Add("CUSTOMERID", n.OwnerId).Add("FOLDERNAME", n.Name).Add("FOLDERCAPTION", n.Caption)
                .Add("FOLDERDESCR", n.Descr).Add("CREATETIME", n.Created).Add("MODIFYTIME", n.Modified).Add("FOLDERSIZE", Store.FolderSize(n))
                .Add("CREATORID", n.CreatorId).Add("SUBFILESCOUNT", kids.Count(k => !k.IsFolder)).Add("SUBFOLDERSCOUNT", kids.Count(k => k.IsFolder))
                .Add("PERMISSIONID", t.Perm);
        }

        // ---- create, rename, delete, copy

        /// <summary>neweditfolder.aspx: with newFolderName it renames folderPath, else it creates folderPath.</summary>
        Answer NewEditFolder(Req r)
        {
            var t = Resolve(r.User, r["folderPath"]);
            if (t == null || t.Virtual)
            {
                return Fail(8, "No permission in this folder.");
            }
            var n = NodeOf(t);
            if (r.P.ContainsKey("newFolderName"))
            {
                if (n == null || !n.IsFolder)
                {
                    return Fail(9, "The folder does not exist.");
                }
                string name = r["newFolderName"];
                if (BadName(name))
                {
                    return Fail(4, "The folder name is not valid.");
                }
                if (t.Perm < PermEdit || n.Path == "\\" || t.Share != null && n.Path == t.OwnerRoot)
                {
                    return Fail(8, "No permission to rename this folder.");
                }
                string to = Store.Combine(Store.Parent(n.Path), name);
                var other = Store.Get(t.Owner.Id, to);
                if (other != null && other != n)
                {
                    return Fail(11, "A folder of that name exists.");
                }
                if (to != n.Path)
                {
                    Store.Move(n, to);
                }
            }
            else
            {
                if (n != null)
                {
                    return Fail(11, "A folder of that name exists.");
                }
                if (BadName(t.Path.Substring(t.Path.LastIndexOf('\\') + 1)))
                {
                    return Fail(4, "The folder name is not valid.");
                }
                var parent = Store.Get(t.Owner.Id, Store.Parent(t.Path));
                if (parent == null || !parent.IsFolder)
                {
                    return Fail(2, "The parent folder does not exist.");
                }
                if (t.Perm < PermAdd)
                {
                    return Fail(7, "No permission to add a folder here.");
                }
                n = Store.MakeFolder(t.Owner.Id, t.Path, r.User.Id, false);
                if (n == null)
                {
                    return Fail(3, "The folder could not be created.");
                }
            }
            if (r.P.ContainsKey("folderDescr"))
            {
                n.Descr = r["folderDescr"];
            }
            if (r.P.ContainsKey("folderCaption"))
            {
                n.Caption = r["folderCaption"];
            }
            Store.Dirty = true;
            return Ok().Add("FOLDERID", n.Id);
        }

        /// <summary>EditFile.aspx: renames filePath to fileName and sets its caption, description and time.</summary>
        Answer EditFile(Req r)
        {
            var t = Resolve(r.User, r["filePath"]);
            var n = NodeOf(t);
            if (n == null || n.IsFolder)
            {
                return Fail(4, "The file does not exist.");
            }
            if (t.Perm < PermEdit || LockedByOther(t, r.User))
            {
                return Fail(8, "No permission to change this file.");
            }
            string name = r.Has("fileName") ? r["fileName"] : n.Name;
            if (BadName(name))
            {
                return Fail(9, "The file name is not valid.");
            }
            string to = Store.Combine(Store.Parent(n.Path), name);
            var other = Store.Get(t.Owner.Id, to);
            if (other != null && other != n)
            {
                if (!r.Flag("overwrite") || other.IsFolder)
                {
                    return Fail(11, "A file of that name exists.");
                }
                Store.Delete(other);
            }
            if (to != n.Path)
            {
                Store.Move(n, to);
            }
            if (r.P.ContainsKey("fileDescr"))
            {
                n.Descr = r["fileDescr"];
            }
            if (r.P.ContainsKey("fileCaption"))
            {
                n.Caption = r["fileCaption"];
            }
            var mt = ParseDate(r["modifytime"]);
            if (mt != DateTime.MinValue)
            {
                n.Modified = mt;
            }
            Store.Dirty = true;
            return Ok();
        }

        List<string> PathList(Req r, string key)
        {
            string sep = r.Has("separator") ? r["separator"] : "|";
            return r[key].Split(sep, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>deletepaths.aspx: deletes every path in folderPath and filePath (separator "|").</summary>
        Answer DeletePaths(Req r)
        {
            foreach (var p in PathList(r, "folderPath").Concat(PathList(r, "filePath")))
            {
                var t = Resolve(r.User, p);
                var n = NodeOf(t);
                if (n == null)
                {
                    return Fail(2, "Not found: " + p);
                }
                if (n.Path == "\\" || t.Share != null && n.Path == t.OwnerRoot)
                {
                    return Fail(3, "This folder cannot be deleted.");
                }
                if (t.Perm < PermEdit || LockedByOther(t, r.User) ||
                    Store.Data.Locks.Any(l => l.OwnerId == t.Owner.Id && l.LockedById != r.User.Id && Store.IsUnder(l.Path, n.Path)))
                {
                    return Fail(4, "No permission to delete " + p);
                }
                Store.Delete(n);
            }
            return Ok();
        }

        /// <summary>Copy.aspx: copies, or with isMove moves, filePath / folderPath (separator "|") into
        /// destFolderPath; overwrite=true replaces what is there.</summary>
        Answer CopyMove(Req r)
        {
            bool move = r.Flag("isMove") || r.Flag("move") || string.Equals(r["action"], "move", StringComparison.OrdinalIgnoreCase);
            var dt = Resolve(r.User, r.Any("destFolderPath", "destPath", "destFolder"));
            var dest = NodeOf(dt);
            if (dest == null || !dest.IsFolder)
            {
                return Fail(2, "The destination folder does not exist.");
            }
            if (dt.Perm < PermAdd)
            {
                return Fail(4, "No permission in the destination folder.");
            }
            foreach (var p in PathList(r, "folderPath").Concat(PathList(r, "filePath")))
            {
                var st = Resolve(r.User, p);
                var n = NodeOf(st);
                if (n == null)
                {
                    return Fail(2, "Not found: " + p);
                }
                if (move && (st.Perm < PermEdit || LockedByOther(st, r.User) || n.Path == "\\"))
                {
                    return Fail(4, "No permission to move " + p);
                }
                string to = Store.Combine(dest.Path, r.Has("newName") ? r["newName"] : n.Name);
                if (n.IsFolder && st.Owner.Id == dt.Owner.Id && Store.IsUnder(to, n.Path))
                {
                    return Fail(3, "A folder cannot go into itself.");
                }
                var there = Store.Get(dt.Owner.Id, to);
                if (there == n)
                {
                    continue;
                }
                if (there != null)
                {
                    if (!r.Flag("overwrite") || dt.Perm < PermEdit)
                    {
                        return Fail(8, "The destination exists: " + to);
                    }
                    Store.Delete(there);
                }
                if (move && st.Owner.Id == dt.Owner.Id)
                {
                    Store.Move(n, to);
                }
                else
                {
                    Store.Copy(n, dt.Owner.Id, to, r.User.Id);
                    if (move)
                    {
                        Store.Delete(n);
                    }
                }
            }
            return Ok();
        }

        // ---- transfer

        Answer Upload(Req r)
        {
            var t = Resolve(r.User, r["folderpath"]);
            if (t == null || t.Virtual)
            {
                return Fail(13, "The folder does not exist.");
            }
            return ReceiveBlock(r, t);
        }

        /// <summary>Upload_dropbox.aspx: a logged-on user uploads into a drop box's folder (and Subfolder
        /// below it), with the rights to add but not to replace. The box is the one of dropboxID, else the
        /// caller's own box whose folder has the name sent as Name (the client sends its application's ID).</summary>
        Answer UploadDropBox(Req r)
        {
            var box = Store.Data.DropBoxes.FirstOrDefault(d => d.Id == r["dropboxID"])
                ?? Store.Data.DropBoxes.FirstOrDefault(d => d.OwnerId == r.User.Id &&
                    string.Equals(Store.GetById(d.NodeId)?.Name, r["Name"], StringComparison.OrdinalIgnoreCase));
            var folder = box == null ? null : Store.GetById(box.NodeId);
            if (folder == null)
            {
                return Fail(2, "The drop box does not exist.");
            }
            string sub = Store.Norm(r["Subfolder"]);
            var t = new Target { Owner = Store.GetUser(box.OwnerId), Path = Store.Norm(folder.Path + sub), Perm = PermAdd };
            return ReceiveBlock(r, t);
        }

        /// <summary>One block of an upload: the multipart fields fileName0, fileSize0 (whole file), and
        /// the query's offset and compress. Blocks are written into a part file, which becomes the file
        /// once every byte has come; offset 0 starts the part file afresh.</summary>
        Answer ReceiveBlock(Req r, Target folderTarget)
        {
            string name = r.Has("fileName0") ? r["fileName0"] : r.FileName;
            if (r.FileData == null || BadName(name))
            {
                return Fail(2, "No file in the request.");
            }
            var owner = folderTarget.Owner;
            var folder = Store.Get(owner.Id, folderTarget.Path);
            if (folder == null && r.Flag("AutoCreateParentFolder") && folderTarget.Perm >= PermAdd)
            {
                folder = Store.MakeFolder(owner.Id, folderTarget.Path, r.User.Id, true);
            }
            if (folder == null || !folder.IsFolder)
            {
                return Fail(13, "The folder does not exist.");
            }
            string path = Store.Combine(folder.Path, name);
            var target = new Target { Owner = owner, Path = path, Perm = folderTarget.Perm };
            byte[] data = r.FileData;
            if (r.Flag("compress"))
            {
                using var gz = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
                var plain = new MemoryStream();
                gz.CopyTo(plain);
                data = plain.ToArray();
            }
            long offset = r.Long("offset"), total = r.Has("fileSize0") ? r.Long("fileSize0") : offset + data.Length;
            if (offset < 0 || offset + data.Length > total)
            {
                return Fail(2, "The block lies outside the file.");
            }
            var existing = Store.Get(owner.Id, path);
            if (existing != null && existing.IsFolder)
            {
                return Fail(4, "A folder of that name exists.");
            }
            if (existing != null && !r.Flag("overwrite"))
            {
                return Fail(8, "The file exists.");
            }
            if (existing == null ? target.Perm < PermAdd : target.Perm < PermEdit || LockedByOther(target, r.User))
            {
                return Fail(10, "No permission to write this file.");
            }
            var prev = ParseDate(r["previousModifyTime0"]);
            if (existing != null && prev != DateTime.MinValue && Math.Abs((existing.Modified - prev).TotalSeconds) >= 1)
            {
                return Fail(9, "The file was changed on the server.");
            }
            if (Store.Used(owner.Id) - (existing?.Size ?? 0) + total > owner.MaxSpace)
            {
                return Fail(7, "Not enough space.");
            }

            string key = owner.Id + "|" + path.ToLowerInvariant();
            if (offset == 0)
            {
                parts[key] = new PartFile { Total = total };
            }
            if (!parts.TryGetValue(key, out var part))
            {
                return Fail(21, "The .part file has been deleted");
            }
            if (part.Total != total)
            {
                return Fail(2, "The file size differs from the earlier blocks.");
            }
            part.Data.Position = offset;
            part.Data.Write(data);
            part.Ranges.Add((offset, offset + data.Length));
            if (part.Covered() < total)
            {
                return offset + data.Length == total ? Fail(4, "Blocks are missing before the last one.") : Ok().Add("FILEID", 0);
            }
            parts.Remove(key);
            var bytes = part.Data.ToArray();
            Array.Resize(ref bytes, (int)total);
            var created = ParseDate(r["createTime0"]);
            var modified = ParseDate(r["modifyTime0"]);
            var n = Store.PutFile(owner.Id, path, bytes, r.User.Id,
                created == DateTime.MinValue ? DateTime.UtcNow : created, modified == DateTime.MinValue ? DateTime.UtcNow : modified);
            if (r.Has("fileCaption0"))
            {
                n.Caption = r["fileCaption0"];
            }
            if (r.Has("fileDescr0"))
            {
                n.Descr = r["fileDescr0"];
            }
            return Ok().Add("FILEID", n.Id);
        }

        /// <summary>df.aspx: the file's bytes, or from a "Range: bytes=N-[M]" header on; errors go in
        /// headers when the caller asks with outputErrorInHeader=true.</summary>
        Answer Download(Req r)
        {
            var t = Resolve(r.User, r["filePath"]);
            var n = NodeOf(t);
            if (n == null || n.IsFolder)
            {
                return Fail(2, "The file does not exist.");
            }
            return Bytes(Store.Read(n), r.Range);
        }

        static Answer Bytes(byte[] all, string range)
        {
            var m = Regex.Match(range ?? "", @"bytes=(\d+)-(\d*)");
            if (!m.Success)
            {
                return new Answer(0, "Successful") { Raw = all };
            }
            long from = long.Parse(m.Groups[1].Value), to = m.Groups[2].Length > 0 ? long.Parse(m.Groups[2].Value) : all.Length - 1;
            to = Math.Min(to, all.Length - 1);
            if (from > to)
            {
                return new Answer(0, "Successful") { Raw = new byte[0], Code = 206 };
            }
            return new Answer(0, "Successful") { Raw = all.AsSpan((int)from, (int)(to - from + 1)).ToArray(), Code = 206, ContentRange = $"bytes {from}-{to}/{all.Length}" };
        }

        /// <summary>/file/df.aspx/publish/&lt;user&gt;/&lt;path&gt;: a file that user has published, no logon needed.</summary>
        Answer PublishedDownload(Req r)
        {
            var seg = r.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);   // file, df.aspx, publish, user, ...
            var owner = seg.Length > 4 && seg[2].Equals("publish", StringComparison.OrdinalIgnoreCase) ? Store.FindUser(seg[3]) : null;
            var n = owner == null ? null : Store.Get(owner.Id, Store.Norm(string.Join("\\", seg.Skip(4))));
            bool published = n != null && Store.Data.Shares.Any(s => s.IsPublish && s.OwnerId == owner.Id &&
                Store.GetById(s.NodeId) is Node pn && Store.IsUnder(n.Path, pn.Path));
            if (!published || n.IsFolder)
            {
                return new Answer(2, "Not published.") { Code = 404 };
            }
            return Bytes(Store.Read(n), r.Range);
        }

        // ---- drop boxes

        string DropBoxUrl(Req r, DropBox d) => $"http://{r.Host}/API/file/Upload_dropbox.aspx?dropboxID={d.Id}";

        Answer DropBoxList(Req r)
        {
            var t = Resolve(r.User, r["parentPath"]);
            var recs = new List<(string, object)[]>();
            foreach (var d in Store.Data.DropBoxes.Where(d => d.OwnerId == r.User.Id))
            {
                var n = Store.GetById(d.NodeId);
                if (n == null || t == null || t.Share != null || !Store.IsUnder(n.Path, t.Path))
                {
                    continue;
                }
                var kids = Store.Children(n.OwnerId, n.Path).ToList();
                recs.Add(new (string, object)[]
                {
                    ("DROPBOXPATH", n.Path), ("DROPBOXID", d.Id), ("DROPBOXNAME", n.Name), ("DROPBOXCAPTION", n.Caption),
                    ("DROPBOXDESCRIPTION", n.Descr), ("DROPBOXCREATETIME", d.Created), ("DROPBOXMODIFYTIME", n.Modified),
                    ("DROPBOXSUBFOLDERSCOUNT", kids.Count(k => k.IsFolder)), ("DROPBOXSUBFILESCOUNT", kids.Count(k => !k.IsFolder)),
                    ("DROPBOXISNOTIFY", d.Notify), ("DROPBOXISNOTIFYEMAIL", d.NotifyEmail), ("DROPBOXFOLDERSIZE", Store.FolderSize(n)),
                    ("DROPBOPURL", DropBoxUrl(r, d))
                });
            }
            return Ok().AddList(recs);
        }

        /// <summary>GetDropboxURL.aspx: makes the caller's folder at path a drop box (once) and answers
        /// its id and upload address.</summary>
        Answer CreateDropBox(Req r)
        {
            var t = Resolve(r.User, r.Any("path", "folderPath"));
            var n = NodeOf(t);
            if (n == null || !n.IsFolder)
            {
                return Fail(2, "The folder does not exist.");
            }
            if (t.Share != null)
            {
                return Fail(4, "Only the owner can make a drop box.");
            }
            var d = Store.Data.DropBoxes.FirstOrDefault(x => x.NodeId == n.Id);
            if (d == null)
            {
                d = new DropBox { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)), OwnerId = n.OwnerId, NodeId = n.Id, Created = DateTime.UtcNow, Modified = DateTime.UtcNow };
                Store.Data.DropBoxes.Add(d);
                Store.Dirty = true;
            }
            return Ok().Add("DROPBOXID", d.Id).Add("DROPBOXURL", DropBoxUrl(r, d));
        }
    }
}
