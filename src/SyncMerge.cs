using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RadioGo
{
    /// <summary>
    /// Merges favourites three ways, by comparing both lists against the URLs the last merge agreed
    /// on.
    /// </summary>
    internal static class SyncMerge
    {
        /// <summary>
        /// Stations are matched by trimmed, lowercased URL, so addresses that differ only in case
        /// count as one.
        /// </summary>
        public static string Key(string url) { return (url ?? "").Trim().ToLowerInvariant(); }
        public static List<Station> Merge(List<Station> local, HashSet<string> baseKeys, List<Station> server)
        {
            var result = new List<Station>();
            var done = new HashSet<string>();
            if (baseKeys != null)
            {
                var localKeys = new HashSet<string>(local.Select(s => Key(s.Url)));
                var serverKeys = new HashSet<string>(server.Select(s => Key(s.Url)));
                // Compares URLs only. A change of name or order alone on the server counts as no
                // change.
                if (serverKeys.SetEquals(baseKeys))
                {
                    // Nobody else has changed anything. Work on this copy alone - even where it has
                    // changed or thrown out something else since, because that is this person's choice,
                    // not something to be undone by every other computer for ever.
                    foreach (var s in local) if (done.Add(Key(s.Url))) result.Add(s);
                    return result;
                }
                // Somebody has changed the list online since this copy last knew it. Apply what changed
                // there, without changing the person's different favourites: only a station that is no
                // longer here but was here before (and still is on the server now) is left out again.
                var removedOnline = new HashSet<string>(baseKeys.Where(k => !localKeys.Contains(k)));
                // Example: base {a,b}, here {a,c}, server {a,b,d} gives a, d, c. b was removed
                // here, d was added online and c was added here. Server order comes first, then
                // stations added here.
                foreach (var s in server)
                    if (!removedOnline.Contains(Key(s.Url)) && done.Add(Key(s.Url))) result.Add(s);
                foreach (var s in local)
                    if (!baseKeys.Contains(Key(s.Url)) && done.Add(Key(s.Url))) result.Add(s);
                return result;
            }
            // No memory of an earlier list yet (a sync this old, or before this version): keep both copies.
            foreach (var s in server.Concat(local))
                if (done.Add(Key(s.Url))) result.Add(s);
            return result;
        }
        public static bool Same(List<Station> a, List<Station> b)
        {
            // Order counts, as does every field that ToLine writes.
            return a.Count == b.Count && a.Zip(b, (x, y) => x.ToLine() == y.ToLine()).All(x => x);
        }
        public static List<Station> FromLines(IEnumerable<string> lines)
        {
            return lines.Select(Station.FromLine).Where(s => s != null).ToList();
        }
        public static List<string> ToLines(IEnumerable<Station> list) { return list.Select(s => s.ToLine()).ToList(); }

        // ------ What the last merge agreed on, kept between runs -------

        public static string BaseFile { get { return Path.Combine(Storage.AppDir, "sync-base.txt"); } }
        public static HashSet<string> LoadBase()
        {
            try
            {
                // A missing or unreadable file gives null (no base). An existing file with no
                // lines gives an empty set, which is a real base.
                return File.Exists(BaseFile)
                    ? new HashSet<string>(File.ReadAllLines(BaseFile, Encoding.UTF8).Where(l => l.Trim().Length > 0).Select(Key))
                    : null;
            }
            catch (System.Exception) { return null; }
        }
        public static void SaveBase(IEnumerable<Station> list)
        {
            // An empty list is written as a single line break, which LoadBase reads back as an
            // empty set.
            try { Storage.WriteAtomic(BaseFile, string.Join("\r\n", list.Select(s => Key(s.Url))) + "\r\n"); }
            catch (System.Exception) { }
        }
        public static void ForgetBase()
        {
            try { if (File.Exists(BaseFile)) File.Delete(BaseFile); } catch (System.Exception) { }
        }
    }
}
