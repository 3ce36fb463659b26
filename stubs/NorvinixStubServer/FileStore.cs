// STAND-IN: this file plays the project's real file server (accounts, sections, folders, files
// and the audit sync log), which cannot be had here. Its content is a folder on disk: each
// top-level folder is an account, the folders in an account are its sections, and below them
// folders and files. Uids and the audit log are kept in "<root>.stubindex.json" beside the folder.
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorvinixStubServer;

/// <summary>Ends a request with a plain non-2xx status.</summary>
public class StubHttpException : Exception
{
    public int Status { get; }
    public StubHttpException(int status, string message) : base(message) { Status = status; }
}

internal class Item
{
    public string Uid, Rel, ParentUid, AccountUid, Md5, Sha256, VersionUid;
    public bool IsDir;
    public long Size, MTimeTicks;
    [JsonIgnore] public string Name => Rel.Substring(Rel.LastIndexOf('/') + 1);
    [JsonIgnore] public bool IsAccount => ParentUid == null;
}

internal class AuditEvent
{
    public long id, time;
    [JsonProperty("event")] public string Event;
    public string uid, accountUid, type, entityUid, requestKey;
    public JToken data;
}

internal class FileStore
{
    public const string ReadOnlyMarker = ".readonly";
    private readonly string root, indexPath;
    private List<Item> items = new();
    private List<AuditEvent> events = new();

    private class IndexFile { public List<Item> Items; public List<AuditEvent> Events; }

    public FileStore(string rootFolder)
    {
        root = Path.GetFullPath(rootFolder).TrimEnd(Path.DirectorySeparatorChar);
        indexPath = root + ".stubindex.json";
        Directory.CreateDirectory(root);
        bool known = File.Exists(indexPath);
        if (known)
        {
            var f = JsonConvert.DeserializeObject<IndexFile>(File.ReadAllText(indexPath));
            items = f?.Items ?? new();
            events = f?.Events ?? new();
        }
        lock (this)
        {
            Sync(null);
            // What the folder holds when first served is the starting state, not a change.
            if (!known) { events.Clear(); Save(); }
        }
    }

    private void Save() => File.WriteAllText(indexPath, JsonConvert.SerializeObject(new IndexFile { Items = items, Events = events }, Formatting.Indented));

    private string Full(string rel) => Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
    private static string ParentRel(string rel) => rel.Contains('/') ? rel.Substring(0, rel.LastIndexOf('/')) : null;
    private static string AccountRel(string rel) => rel.Split('/')[0];
    private static int Depth(string rel) => rel.Count(c => c == '/');
    private static long Unix(long ticks) => new DateTimeOffset(ticks, TimeSpan.Zero).ToUnixTimeSeconds();
    private static string NewUid() => Guid.NewGuid().ToString("N");

    private static string[] Hash(string path)
    {
        using var s = File.OpenRead(path);
        using var md5 = MD5.Create();
        using var sha = SHA256.Create();
        var buf = new byte[65536];
        int n;
        while ((n = s.Read(buf, 0, buf.Length)) > 0)
        {
            md5.TransformBlock(buf, 0, n, null, 0);
            sha.TransformBlock(buf, 0, n, null, 0);
        }
        md5.TransformFinalBlock(buf, 0, 0);
        sha.TransformFinalBlock(buf, 0, 0);
        return new[] { Hex(md5.Hash), Hex(sha.Hash) };
    }
    private static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    private void Walk(DirectoryInfo dir, string rel, Dictionary<string, FileSystemInfo> found)
    {
        foreach (var e in dir.EnumerateFileSystemInfos())
        {
            string r = rel == null ? e.Name : rel + "/" + e.Name;
            if (e is DirectoryInfo d) { found[r] = d; Walk(d, r, found); }
            else if (e.Name != ReadOnlyMarker && rel != null) found[r] = e; // files need an account
        }
    }

    /// <summary>
    /// Brings the index in line with the folder on disk and records an audit event for every
    /// difference. <paramref name="mutate"/> (a change made for a request) runs after the old
    /// state is noted, so its effects are recorded with <paramref name="requestKey"/>.
    /// </summary>
    private void Sync(string requestKey, Action mutate = null)
    {
        var before = items.ToDictionary(i => i.Uid, i => (i.ParentUid, i.Name));
        int eventCount = events.Count;
        bool changed = false;
        mutate?.Invoke();

        var disk = new Dictionary<string, FileSystemInfo>();
        Walk(new DirectoryInfo(root), null, disk);
        var gone = items.Where(i => !disk.TryGetValue(i.Rel, out var fi) || (fi is DirectoryInfo) != i.IsDir).ToList();
        var known = new HashSet<string>(items.Except(gone).Select(i => i.Rel));
        var fresh = new HashSet<string>(disk.Keys.Where(p => !known.Contains(p)));
        var hashes = new Dictionary<string, string[]>();
        string[] HashOf(string rel) => hashes.TryGetValue(rel, out var h) ? h : hashes[rel] = Hash(Full(rel));

        // Pair items that vanished with ones that appeared: a folder renamed or moved on disk keeps
        // its uid when its direct children have the same names; a file when its content is the same.
        string DiskKids(string rel) => string.Join("/", disk.Keys.Where(p => ParentRel(p) == rel).Select(p => p.Substring(rel.Length + 1)).OrderBy(n => n, StringComparer.Ordinal));
        foreach (var g in gone.Where(i => i.IsDir).OrderBy(i => Depth(i.Rel)).ToList())
        {
            if (!gone.Contains(g)) continue;
            string kids = string.Join("/", items.Where(i => i.ParentUid == g.Uid).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal));
            var cands = fresh.Where(p => disk[p] is DirectoryInfo && (Depth(p) == 0) == g.IsAccount
                                         && (g.IsAccount || AccountRel(p) == AccountRel(g.Rel))
                                         && DiskKids(p) == kids && (kids != "" || p.Substring(p.LastIndexOf('/') + 1) == g.Name)).ToList();
            if (cands.Count != 1) continue;
            string oldRel = g.Rel, newRel = cands[0];
            foreach (var i in items.Where(i => i == g || i.Rel.StartsWith(oldRel + "/")).ToList())
            {
                string r = newRel + i.Rel.Substring(oldRel.Length);
                if (!gone.Contains(i) || !fresh.Contains(r) || (disk[r] is DirectoryInfo) != i.IsDir) continue;
                i.Rel = r; fresh.Remove(r); gone.Remove(i);
            }
        }
        foreach (var g in gone.Where(i => !i.IsDir).ToList())
        {
            var match = fresh.Where(p => disk[p] is FileInfo f && f.Length == g.Size && AccountRel(p) == AccountRel(g.Rel) && HashOf(p)[1] == g.Sha256)
                             .OrderBy(p => p.EndsWith("/" + g.Name) ? 0 : 1).FirstOrDefault();
            if (match == null) continue;
            g.Rel = match; fresh.Remove(match); gone.Remove(g);
        }

        // What is left over is new or deleted.
        var added = new List<Item>();
        var contentChanged = new List<Item>();
        foreach (var p in fresh.OrderBy(Depth))
        {
            var it = new Item { Uid = NewUid(), Rel = p, IsDir = disk[p] is DirectoryInfo };
            if (!it.IsDir) { var h = HashOf(p); it.Md5 = h[0]; it.Sha256 = h[1]; it.VersionUid = NewUid(); }
            items.Add(it); added.Add(it);
        }
        items.RemoveAll(gone.Contains);
        var byRel = items.ToDictionary(i => i.Rel);
        foreach (var i in items)
        {
            i.ParentUid = ParentRel(i.Rel) is string pr ? byRel[pr].Uid : null;
            i.AccountUid = byRel[AccountRel(i.Rel)].Uid;
            var fi = disk[i.Rel];
            long size = fi is FileInfo f ? f.Length : 0, mtime = fi.LastWriteTimeUtc.Ticks;
            if (i.Size == size && i.MTimeTicks == mtime) continue;
            changed = true;
            if (!i.IsDir && !added.Contains(i))
            {
                var h = HashOf(i.Rel);
                if (h[1] != i.Sha256)
                {
                    i.Md5 = h[0]; i.Sha256 = h[1]; i.VersionUid = NewUid();
                    contentChanged.Add(i);
                }
            }
            i.Size = size; i.MTimeTicks = mtime;
        }

        // Events, in an order the client can apply one by one: new items (parents first), then
        // moves and renames, then new content, then deletions (only the top-most of a subtree).
        foreach (var i in added.Where(i => !i.IsAccount))
        {
            var parent = byRel[ParentRel(i.Rel)];
            string name = i.IsDir ? (parent.IsAccount ? "sectionNew" : "folderNew") : "fileNew";
            AddEvent(name, parent.IsAccount ? "account" : "folder", i.AccountUid, parent.Uid, UidName(i.Uid, i.Name), requestKey);
        }
        foreach (var i in items.Where(i => !i.IsAccount && before.ContainsKey(i.Uid)))
        {
            var (oldParent, oldName) = before[i.Uid];
            string kind = i.IsDir ? "folder" : "file";
            if (oldParent != i.ParentUid)
                AddEvent(kind + "Move", kind, i.AccountUid, i.Uid, new JObject { ["source"] = new JObject { ["uid"] = oldParent }, ["target"] = new JObject { ["uid"] = i.ParentUid } }, requestKey);
            if (oldName != i.Name)
                AddEvent(kind + "Name", kind, i.AccountUid, i.Uid, i.Name, requestKey);
        }
        foreach (var i in contentChanged)
            AddEvent("fileContentChange", "file", i.AccountUid, i.Uid, new JObject { ["versionUid"] = i.VersionUid, ["size"] = i.Size, ["hash"] = HashJson(i) }, requestKey);
        var goneUids = new HashSet<string>(gone.Select(g => g.Uid));
        foreach (var g in gone.Where(g => !g.IsAccount && !goneUids.Contains(g.ParentUid)))
        {
            bool section = g.IsDir && Get(g.ParentUid)?.IsAccount == true;
            string name = g.IsDir ? (section ? "sectionDelete" : "folderDelete") : "fileDelete";
            AddEvent(name, section ? "account" : "folder", g.AccountUid, g.ParentUid, UidName(g.Uid, g.Name), requestKey);
        }
        if (changed || added.Count > 0 || gone.Count > 0 || events.Count != eventCount || mutate != null) Save();
    }

    private static JObject UidName(string uid, string name) => new() { ["uid"] = uid, ["name"] = name };

    private void AddEvent(string name, string type, string accountUid, string entityUid, JToken data, string requestKey)
    {
        // The client keeps the last event's "time" and asks for startingId = time + 1, so id and
        // time are one value: Unix seconds, moved on by one where needed to stay strictly increasing.
        long last = events.Count > 0 ? events.Max(e => e.id) : 0;
        long t = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), last + 1);
        events.Add(new AuditEvent { id = t, time = t, uid = NewUid(), accountUid = accountUid, Event = name, type = type, entityUid = entityUid, data = data, requestKey = requestKey });
    }

    // ---- JSON for items ----

    private bool IsReadOnly(Item i)
    {
        if (!i.IsDir && i.Name.EndsWith(ReadOnlyMarker)) return true;
        for (string rel = i.IsDir ? i.Rel : ParentRel(i.Rel); rel != null; rel = ParentRel(rel))
            if (File.Exists(Path.Combine(Full(rel), ReadOnlyMarker))) return true;
        return false;
    }

    private JObject Permissions(Item i)
    {
        bool w = !IsReadOnly(i);
        return new JObject
        {
            ["canView"] = true, ["canUpdate"] = w, ["canDelete"] = w, ["canDownload"] = true,
            ["canCreateFolder"] = w && i.IsDir, ["canCreateFile"] = w && i.IsDir, ["canShare"] = true,
            ["canSharePreview"] = true, ["canUpdateRetention"] = w, ["canAudit"] = true, ["canCreateGroup"] = w,
            ["canCreateMeta"] = w, ["canCreateSection"] = w && i.IsAccount, ["canPreview"] = true,
            ["canLock"] = w && !i.IsDir, ["canUpdateRetentionEnd"] = w, ["canUnpack"] = w && !i.IsDir,
        };
    }

    private static JObject HashJson(Item i) => new() { ["md5"] = i.Md5, ["sha256"] = i.Sha256 };

    private JObject ToJson(Item i)
    {
        var o = new JObject { ["uid"] = i.Uid, ["name"] = i.Name, ["updatedAt"] = Unix(i.MTimeTicks) };
        if (i.IsAccount)
        {
            o["canGetSections"] = true;
        }
        else if (i.IsDir)
        {
            var parent = Get(i.ParentUid);
            o["type"] = "folder"; o["accountUid"] = i.AccountUid; o["isSection"] = parent.IsAccount;
            o["parentUid"] = parent.IsAccount ? null : parent.Uid;
        }
        else
        {
            o["type"] = "file"; o["accountUid"] = i.AccountUid; o["folderUid"] = i.ParentUid;
            o["versionUid"] = i.VersionUid; o["size"] = i.Size; o["hash"] = HashJson(i); o["isLocked"] = false;
        }
        o["permissions"] = Permissions(i);
        return o;
    }

    private JObject Entity(Item i, string fields, string expand)
    {
        var full = ToJson(i);
        var e = new JObject
        {
            ["uid"] = i.Uid, ["name"] = i.Name, ["type"] = full["type"], ["parentUid"] = full["parentUid"] ?? full["folderUid"],
            ["accountUid"] = i.AccountUid, ["size"] = i.Size, ["updatedAt"] = full["updatedAt"], ["versionUid"] = full["versionUid"],
            ["permissions"] = full["permissions"],
        };
        if (fields != null)
        {
            var keep = new HashSet<string>(fields.Split(','));
            foreach (var p in e.Properties().Where(p => !keep.Contains(p.Name)).ToList()) p.Remove();
        }
        string kind = i.IsDir ? "folder" : "file";
        if (expand != null && expand.Split(',').Contains(kind)) e[kind] = full;
        return e;
    }

    // ---- the API ----

    private Item Get(string uid) => items.FirstOrDefault(i => i.Uid == uid);

    private Item Find(string accountUid, string uid, bool? dir)
    {
        var i = Get(uid);
        if (i == null || i.IsAccount || i.AccountUid != accountUid || (dir != null && i.IsDir != dir)) throw new StubHttpException(404, "no such item");
        return i;
    }

    private IEnumerable<Item> Children(Item parent, bool? dir) =>
        items.Where(i => i.ParentUid == parent.Uid && (dir == null || i.IsDir == dir)).OrderBy(i => i.Name, StringComparer.Ordinal);

    /// <summary>The local path of a file to send for a download request.</summary>
    public string FilePath(string accountUid, string fileUid)
    {
        lock (this) { Sync(null); return Full(Find(accountUid, fileUid, false).Rel); }
    }

    /// <summary>Answers one /api/ request; seg holds the path segments after /api/.</summary>
    public JToken Api(string method, string[] seg, Func<string, string> query, string body, string requestKey)
    {
        lock (this)
        {
            Sync(null);
            // uids become "*": accounts/{a}/files/{f}/download -> accounts/*/files/*/download
            string route = string.Join("/", seg.Select((s, n) => n == 1 || (n == 3 && seg[2] != "audit") ? "*" : s));
            var account = seg.Length > 1 ? Get(seg[1]) : null;
            if (seg.Length > 1 && account?.IsAccount != true) throw new StubHttpException(404, "no such account");
            JObject input = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
            switch (method + " " + route)
            {
                case "GET accounts": return new JArray(items.Where(i => i.IsAccount).OrderBy(i => i.Name, StringComparer.Ordinal).Select(ToJson));
                case "GET accounts/*": return ToJson(account);
                case "PUT accounts/*": return Update(account, (string)input["name"], null, requestKey);
                case "GET accounts/*/folders": return new JArray(Children(account, true).Select(ToJson));
                case "GET accounts/*/folders/*": return ToJson(Find(seg[1], seg[3], true));
                case "PUT accounts/*/folders/*": return Update(Find(seg[1], seg[3], true), (string)input["name"], (string)input["parentUid"], requestKey);
                case "DELETE accounts/*/folders/*": return Delete(Find(seg[1], seg[3], true), requestKey);
                case "GET accounts/*/folders/*/folders": return new JArray(Children(Find(seg[1], seg[3], true), true).Select(ToJson));
                case "GET accounts/*/folders/*/files": return new JArray(Children(Find(seg[1], seg[3], true), false).Select(ToJson));
                case "GET accounts/*/files/*": return ToJson(Find(seg[1], seg[3], false));
                case "PUT accounts/*/files/*": return Update(Find(seg[1], seg[3], false), (string)input["name"], (string)input["folderUid"], requestKey);
                case "DELETE accounts/*/files/*": return Delete(Find(seg[1], seg[3], false), requestKey);
                case "GET accounts/*/shared-items":
                    return new JObject { ["files"] = new JArray(Children(account, false).Select(ToJson)), ["folders"] = new JArray(Children(account, true).Select(ToJson)) };
                case "GET accounts/*/entities": return Page(Children(account, true), query);
                case "GET accounts/*/entities/*": return Entity(Find(seg[1], seg[3], null), query("fields"), query("expand"));
                case "GET accounts/*/entities/*/entities": return Page(Children(Find(seg[1], seg[3], true), null), query);
                case "GET accounts/*/audit/syncLog": return new JArray(events.Where(e => e.accountUid == account.Uid).Select(JObject.FromObject));
                case "POST accounts/*/audit/syncLog":
                    long from = (long?)input["startingId"] ?? 0;
                    return new JArray(events.Where(e => e.accountUid == account.Uid && e.id >= from).Select(JObject.FromObject));
            }
            throw new StubHttpException(seg.Length > 0 && seg[0] == "accounts" ? 405 : 404, "unknown request " + method + " " + route);
        }
    }

    private JArray Page(IEnumerable<Item> list, Func<string, string> query)
    {
        int page = int.TryParse(query("page"), out var p) && p > 0 ? p : 1;
        int per = int.TryParse(query("per-page"), out var n) && n > 0 ? n : 20;
        return new JArray(list.Skip((page - 1) * per).Take(per).Select(i => Entity(i, query("fields"), query("expand"))));
    }

    /// <summary>Renames (name) and/or moves (newParentUid: a folder, or the account for a section) an item.</summary>
    private JObject Update(Item it, string name, string newParentUid, string requestKey)
    {
        if (IsReadOnly(it)) throw new StubHttpException(403, "read-only");
        name ??= it.Name;
        if (name.Length == 0 || name == "." || name == ".." || name == ReadOnlyMarker || name.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            throw new StubHttpException(400, "bad name");
        string parentRel = ParentRel(it.Rel);
        if (newParentUid != null && newParentUid != it.ParentUid)
        {
            var target = Get(newParentUid);
            if (it.IsAccount || target == null || !target.IsDir || target.AccountUid != it.AccountUid || (target.IsAccount && !it.IsDir))
                throw new StubHttpException(404, "no such target folder");
            if (target.Rel == it.Rel || target.Rel.StartsWith(it.Rel + "/")) throw new StubHttpException(400, "cannot move into itself");
            if (IsReadOnly(target)) throw new StubHttpException(403, "target is read-only");
            parentRel = target.Rel;
        }
        string oldRel = it.Rel, newRel = parentRel == null ? name : parentRel + "/" + name;
        if (newRel != oldRel)
        {
            if (Directory.Exists(Full(newRel)) || File.Exists(Full(newRel))) throw new StubHttpException(409, "name taken");
            Sync(requestKey, () =>
            {
                if (it.IsDir) Directory.Move(Full(oldRel), Full(newRel)); else File.Move(Full(oldRel), Full(newRel));
                foreach (var i in items.Where(i => i == it || i.Rel.StartsWith(oldRel + "/"))) i.Rel = newRel + i.Rel.Substring(oldRel.Length);
            });
        }
        return ToJson(it);
    }

    private JObject Delete(Item it, string requestKey)
    {
        if (IsReadOnly(it)) throw new StubHttpException(403, "read-only");
        var json = ToJson(it);
        Sync(requestKey, () => { if (it.IsDir) Directory.Delete(Full(it.Rel), true); else File.Delete(Full(it.Rel)); });
        json["deletedAt"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return json;
    }
}
