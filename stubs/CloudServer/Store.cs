/*
 * Stand-in for the cloud server; not the real service.
 * The server's store: users, sessions, files and folders, shares and publish links, drop boxes, locks,
 * devices, sent messages and each user's contact groups and contacts. It lives in memory, or, with a
 * data folder, in store.json there plus one blob file per stored file. Paths are owner paths:
 * backslashes, the owner's root is "\". Callers hold the lock on the store object while they use it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace CloudStub
{
    public class User
    {
        public long Id, ParentId, MaxSpace;
        public string Name, Password, Email, UserType = "F", DeviceId;
        public DateTime Created;
        public bool StoreCommentsDone;
        public string PrivateKey, PublicKey;
        /// <summary>Profile fields sent by createuser.aspx, by lower-case name.</summary>
        public Dictionary<string, string> Profile = new Dictionary<string, string>();
        /// <summary>Passwords other than the logon password, by password type.</summary>
        public Dictionary<string, string> Passwords = new Dictionary<string, string>();
    }

    public class Session
    {
        public string Id, DeviceId;
        public long UserId;
        public DateTime Created;
    }

    public class Node
    {
        public long Id, OwnerId, CreatorId, Size;
        public string Path, Caption = "", Descr = "", Md5 = "";
        public bool IsFolder;
        public DateTime Created, Modified;
        public string Name => Path == "\\" ? "" : Path.Substring(Path.LastIndexOf('\\') + 1);
    }

    public class Share
    {
        public long Id, OwnerId, CreatorId, NodeId, ParentShareId, Reshare;
        /// <summary>A publish link (reachable without logon) rather than a share to recipients.</summary>
        public bool IsPublish, AllMembers, ToGroup, ChgNotify;
        public string Name = "", Descr = "", Password = "", Users = "", Searchable = "", Filters = "", DisableComment = "", AccessLog = "", Expiration = "";
        public double Permission = 1, Price;
        public int CatId, SubCatId, Visits;
        public DateTime Created, Modified;
    }

    public class DropBox
    {
        public string Id;
        public long OwnerId, NodeId;
        public bool Notify, NotifyEmail;
        public DateTime Created, Modified;
    }

    public class FileLock
    {
        public long OwnerId, LockedById;
        public string Path, Type, Scope, Token;
        public DateTime Time, Expires;
    }

    public class Device
    {
        public string ClientId, AuthCode, Name, Descr;
        public long UserId;
        public DateTime Updated;
    }

    public class Message
    {
        public long FromId;
        public string Kind, To, Subject, Body;
        public DateTime Time;
    }

    public class ContactGroup
    {
        public long Id, UserId;
        public string Name;
    }

    public class Contact
    {
        public long Id, UserId, GroupId, PhotoId;
        public int StateId, CountryId;
        public string Email, FirstName, LastName, Address1, Address2, City, Zip, HomePhone, CellPhone, WorkPhone, Company, Note;
        public DateTime Created;
    }

    /// <summary>What is saved to store.json.</summary>
    public class StoreData
    {
        public long NextId = 1000;
        public List<User> Users = new List<User>();
        public List<Session> Sessions = new List<Session>();
        public List<Node> Nodes = new List<Node>();
        public List<Share> Shares = new List<Share>();
        public List<DropBox> DropBoxes = new List<DropBox>();
        public List<FileLock> Locks = new List<FileLock>();
        public List<Device> Devices = new List<Device>();
        public List<Message> Messages = new List<Message>();
        public List<ContactGroup> ContactGroups = new List<ContactGroup>();
        public List<Contact> Contacts = new List<Contact>();
    }

    public class Store
    {
        public const long DefaultMaxSpace = 10L * 1024 * 1024 * 1024;
        static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { IncludeFields = true };

        public StoreData Data = new StoreData();
        public bool Dirty;
        readonly string dir;
        readonly Dictionary<string, Node> index = new Dictionary<string, Node>();
        readonly Dictionary<long, byte[]> blobs = new Dictionary<long, byte[]>();

        /// <param name="dataDir">Folder for an on-disk store; null keeps everything in memory.</param>
        public Store(string dataDir = null)
        {
            dir = dataDir;
            if (dir == null)
            {
                return;
            }
            Directory.CreateDirectory(Path.Combine(dir, "blobs"));
            string file = Path.Combine(dir, "store.json");
            if (File.Exists(file))
            {
                Data = JsonSerializer.Deserialize<StoreData>(File.ReadAllText(file), JsonOpts);
            }
            foreach (var n in Data.Nodes) index[Key(n.OwnerId, n.Path)] = n;
        }

        public void Save()
        {
            Dirty = false;
            if (dir == null)
            {
                return;
            }
            string file = Path.Combine(dir, "store.json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Data, JsonOpts));
            File.Move(file + ".tmp", file, true);
        }

        public long NewId() { Dirty = true; return ++Data.NextId; }

        static string Key(long owner, string path) => owner + "|" + path.ToLowerInvariant();

        /// <summary>Owner path form: backslashes, one leading backslash, no trailing one.</summary>
        public static string Norm(string p)
        {
            var parts = (p ?? "").Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            return "\\" + string.Join("\\", parts.Select(s => s.Trim()).Where(s => s.Length > 0));
        }

        public static string Parent(string p) { int i = p.LastIndexOf('\\'); return i <= 0 ? "\\" : p.Substring(0, i); }

        public static string Combine(string folder, string name) => folder == "\\" ? "\\" + name : folder + "\\" + name;

        public static bool IsUnder(string p, string folder, bool self = true) =>
            (self && string.Equals(p, folder, StringComparison.OrdinalIgnoreCase)) ||
            p.StartsWith(folder == "\\" ? "\\" : folder + "\\", StringComparison.OrdinalIgnoreCase) && p.Length > folder.Length;

        // ---- users and sessions
        public User FindUser(string nameOrEmail) =>
            string.IsNullOrEmpty(nameOrEmail) ? null : Data.Users.FirstOrDefault(u =>
                string.Equals(u.Name, nameOrEmail, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(u.Email, nameOrEmail, StringComparison.OrdinalIgnoreCase));

        public User GetUser(long id) => Data.Users.FirstOrDefault(u => u.Id == id);

        public User AddUser(string name, string password, string email)
        {
            var u = new User { Id = NewId(), Name = name, Password = password, Email = email ?? "", Created = DateTime.UtcNow, MaxSpace = DefaultMaxSpace };
            Data.Users.Add(u);
            var root = new Node { Id = NewId(), OwnerId = u.Id, CreatorId = u.Id, Path = "\\", IsFolder = true, Created = u.Created, Modified = Sec(u.Created) };
            Data.Nodes.Add(root);
            index[Key(u.Id, "\\")] = root;
            return u;
        }

        /// <summary>The id of the group a user belongs to: its parent, or itself.</summary>
        public long GroupOf(User u) => u.ParentId != 0 ? u.ParentId : u.Id;

        public Session NewSession(User u, string deviceId)
        {
            var s = new Session { Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), UserId = u.Id, DeviceId = deviceId, Created = DateTime.UtcNow };
            Data.Sessions.Add(s);
            Dirty = true;
            return s;
        }

        public Session FindSession(string id) => string.IsNullOrEmpty(id) ? null : Data.Sessions.FirstOrDefault(s => s.Id == id);

        // ---- files and folders
        public Node Get(long owner, string path) => index.TryGetValue(Key(owner, path), out var n) ? n : null;

        public Node GetById(long id) => Data.Nodes.FirstOrDefault(n => n.Id == id);

        public IEnumerable<Node> Children(long owner, string folder) =>
            Data.Nodes.Where(n => n.OwnerId == owner && n.Path != "\\" && string.Equals(Parent(n.Path), folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n.IsFolder ? 0 : 1).ThenBy(n => n.Path, StringComparer.OrdinalIgnoreCase);

        public IEnumerable<Node> Descendants(long owner, string folder) =>
            Data.Nodes.Where(n => n.OwnerId == owner && IsUnder(n.Path, folder, false));

        public long FolderSize(Node f) => f.IsFolder ? Descendants(f.OwnerId, f.Path).Sum(n => n.Size) : f.Size;

        public long Used(long owner) => Data.Nodes.Where(n => n.OwnerId == owner && !n.IsFolder).Sum(n => n.Size);

        static DateTime Sec(DateTime t) => new DateTime(t.Ticks - t.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        /// <summary>Marks a folder and its parents changed; each change moves the time on by at least
        /// one second, so a client that sends back the time it saw learns of every later change.</summary>
        public void Touch(long owner, string folder)
        {
            for (string p = folder; ; p = Parent(p))
            {
                var f = Get(owner, p);
                if (f != null)
                {
                    var now = Sec(DateTime.UtcNow);
                    f.Modified = now > f.Modified ? now : f.Modified.AddSeconds(1);
                }
                if (p == "\\")
                {
                    break;
                }
            }
            Dirty = true;
        }

        /// <summary>Creates a folder, and its missing parents when asked; null when a parent is
        /// missing or a file stands in the way.</summary>
        public Node MakeFolder(long owner, string path, long creator, bool parents)
        {
            var n = Get(owner, path);
            if (n != null)
            {
                return n.IsFolder ? n : null;
            }
            var parent = Get(owner, Parent(path));
            if (parent == null && parents)
            {
                parent = MakeFolder(owner, Parent(path), creator, true);
            }
            if (parent == null || !parent.IsFolder)
            {
                return null;
            }
            path = Combine(parent.Path, path.Substring(path.LastIndexOf('\\') + 1));
            var now = DateTime.UtcNow;
            n = new Node { Id = NewId(), OwnerId = owner, CreatorId = creator, Path = path, IsFolder = true, Created = now, Modified = Sec(now) };
            Data.Nodes.Add(n);
            index[Key(owner, path)] = n;
            Touch(owner, Parent(path));
            return n;
        }

        /// <summary>Stores a file's bytes, replacing those of an existing file; the parent must exist.</summary>
        public Node PutFile(long owner, string path, byte[] content, long creator, DateTime created, DateTime modified)
        {
            var n = Get(owner, path);
            if (n == null)
            {
                n = new Node { Id = NewId(), OwnerId = owner, CreatorId = creator, Path = path, Created = created };
                Data.Nodes.Add(n);
                index[Key(owner, path)] = n;
            }
            n.Size = content.Length;
            n.Modified = modified;
            n.Md5 = Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant();
            if (dir == null)
            {
                blobs[n.Id] = content;
            }
            else
            {
                File.WriteAllBytes(Path.Combine(dir, "blobs", n.Id.ToString()), content);
            }
            Touch(owner, Parent(path));
            return n;
        }

        public byte[] Read(Node n)
        {
            if (dir == null)
            {
                return blobs.TryGetValue(n.Id, out var b) ? b : new byte[0];
            }
            string f = Path.Combine(dir, "blobs", n.Id.ToString());
            return File.Exists(f) ? File.ReadAllBytes(f) : new byte[0];
        }

        /// <summary>Deletes a file, or a folder with all it holds, and the shares, drop boxes and
        /// locks on them.</summary>
        public void Delete(Node n)
        {
            var gone = (n.IsFolder ? Descendants(n.OwnerId, n.Path).ToList() : new List<Node>());
            gone.Add(n);
            foreach (var g in gone)
            {
                Data.Nodes.Remove(g);
                index.Remove(Key(g.OwnerId, g.Path));
                blobs.Remove(g.Id);
                if (dir != null)
                {
                    File.Delete(Path.Combine(dir, "blobs", g.Id.ToString()));
                }
            }
            var ids = new HashSet<long>(gone.Select(g => g.Id));
            Data.Shares.RemoveAll(s => ids.Contains(s.NodeId));
            Data.DropBoxes.RemoveAll(d => ids.Contains(d.NodeId));
            Data.Locks.RemoveAll(l => l.OwnerId == n.OwnerId && IsUnder(l.Path, n.Path));
            Touch(n.OwnerId, Parent(n.Path));
        }

        /// <summary>Moves or renames a file or folder within one owner's space; locks move along.</summary>
        public void Move(Node n, string newPath)
        {
            string old = n.Path;
            var moving = n.IsFolder ? Descendants(n.OwnerId, old).ToList() : new List<Node>();
            moving.Add(n);
            foreach (var m in moving)
            {
                index.Remove(Key(m.OwnerId, m.Path));
                m.Path = newPath + m.Path.Substring(old.Length);
                index[Key(m.OwnerId, m.Path)] = m;
            }
            foreach (var l in Data.Locks.Where(l => l.OwnerId == n.OwnerId && IsUnder(l.Path, old)))
                l.Path = newPath + l.Path.Substring(old.Length);
            Touch(n.OwnerId, Parent(old));
            Touch(n.OwnerId, Parent(newPath));
        }

        /// <summary>Copies a file or folder to another path, of the same or another owner.</summary>
        public void Copy(Node n, long toOwner, string newPath, long creator)
        {
            if (!n.IsFolder)
            {
                var c = PutFile(toOwner, newPath, Read(n), creator, n.Created, n.Modified);
                c.Caption = n.Caption; c.Descr = n.Descr;
                return;
            }
            MakeFolder(toOwner, newPath, creator, false);
            foreach (var child in Children(n.OwnerId, n.Path).ToList())
                Copy(child, toOwner, Combine(newPath, child.Name), creator);
        }

        // ---- locks
        public FileLock FindLock(long owner, string path)
        {
            Data.Locks.RemoveAll(l => l.Expires < DateTime.UtcNow);
            return Data.Locks.FirstOrDefault(l => l.OwnerId == owner && string.Equals(l.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }
}
