/*
 * Holds the station list in memory: it parses pipe-separated lines into entries, builds browsing
 * menus of countries, genres, provinces and cities, and answers searches. Lines come from a cache
 * file through LoadCache or from the network through Download, and both paths end in Use, which
 * only publishes a list of at least 1000 entries. Use replaces the shared list under the lock
 * instead of changing it, so every query takes the current list once through Snapshot and works on
 * it without locking. Stations handed out are copies made with Copy, never the stored ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace RadioGo
{
    /// <summary>
    /// The whole worldwide station list, loaded into memory and searched on the exact text you give it.
    /// It is read from a cached copy when there is one and refreshed from the network once a day.
    /// </summary>
    internal static class Catalog
    {
        public static string Url = DefaultUrl;
        public const string DefaultUrl = "https://stations.example/radio/stations-places.txt";
        public const string OldUrl = "https://stations.example/radio/stations.txt";

        /// <summary>
        /// Guards only the swap and read of the list reference and the places flag; entries are not
        /// locked.
        /// </summary>
        private static readonly object gate = new object();
        private static List<Entry> all = new List<Entry>();
        private static bool hasPlaces;

        /// <summary>
        /// The cache name differs by feed: the newer place-bearing feed and the older one are
        /// cached in separate files.
        /// </summary>
        private static string CacheFile { get { return Path.Combine(Storage.CacheDir, "stations-places.txt"); } }
        private static string OldCacheFile { get { return Path.Combine(Storage.CacheDir, "stations.txt"); } }

        public static bool Ready { get { lock (gate) return all.Count > 0; } }
        public static int Count { get { lock (gate) return all.Count; } }

        public static DateTime CacheTime
        {
            // With no cache file this gives DateTime.MinValue, which makes NeedsRefresh true.
            get { return File.Exists(CacheFile) ? File.GetLastWriteTime(CacheFile) : DateTime.MinValue; }
        }

        public static bool LoadCache()
        {
            try
            {
                // The newer cache is preferred; the older one is tried when the newer is missing
                // or holds too few usable entries. Any read or parse exception yields false.
                if (File.Exists(CacheFile) && Use(File.ReadAllLines(CacheFile, Encoding.UTF8))) return true;
                return File.Exists(OldCacheFile) && Use(File.ReadAllLines(OldCacheFile, Encoding.UTF8));
            }
            catch (Exception) { return false; }
        }

        public static bool Download()
        {
            // Replace the cache only with a sane answer, and fall back to the older address when the
            // default one fails.
            try { if (Download(Url)) return true; }
            catch (Exception) { if (Url != DefaultUrl) throw; }
            // Also reached when the first address answers but fails the size checks. The older
            // address is tried only for the default address; for a custom address an exception is
            // rethrown and a poor answer returns false.
            return Url == DefaultUrl && Download(OldUrl);
        }

        static bool Download(string url)
        {
            var req = WebRequest.Create(url);
            var http = req as HttpWebRequest;
            if (http != null)
            {
                http.UserAgent = Program.UserAgent;
                // Timeout covers getting the response (30 s); ReadWriteTimeout covers reading the
                // body (60 s).
                http.Timeout = 30000;
                http.ReadWriteTimeout = 60000;
                // Ask for compression; a server that cannot compress answers plainly.
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            string text;
            using (var resp = req.GetResponse())
            using (var body = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                text = body.ReadToEnd();
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            // A cheap first check on raw lines, so a short error page is rejected before parsing.
            if (lines.Count(l => l.Length > 0 && !l.StartsWith("#")) < 1000) return false;
            // The cache is written only after Use has accepted and published the lines, so a bad
            // answer never replaces a good cache.
            if (!Use(lines)) return false;
            Directory.CreateDirectory(Storage.CacheDir);
            // The older address writes the older cache name, matching what LoadCache reads back.
            Storage.WriteAtomic(url == OldUrl ? OldCacheFile : CacheFile, text);
            return true;
        }

        /// <summary>
        /// True when nothing is loaded, when the loaded list has no places (such as one from the
        /// older feed) or when the cache is a day old or more.
        /// </summary>
        public static bool NeedsRefresh { get { return !Ready || !HasPlaces || (DateTime.Now - CacheTime).TotalHours >= 24; } }
        public static bool HasPlaces { get { lock (gate) return hasPlaces; } }

        /// <summary>
        /// Fields by position: 0 name, 1 stream URL, 2 country code, 3 country name, 4
        /// comma-separated tags, 6 province, 7 city, 8 latitude, 9 longitude. Lines with fewer than
        /// 4 fields, an empty name or a URL not starting with "http" are skipped.
        /// </summary>
        static bool Use(IEnumerable<string> lines)
        {
            var list = new List<Entry>(50000);
            int located = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                if (raw.Length == 0 || raw[0] == '#') continue;
                var f = raw.Split('|');
                if (f.Length < 4) continue;
                var name = f[0].Trim();
                var url = f[1].Trim();
                if (name.Length == 0 || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
                // A stream URL already seen, compared ignoring case, is dropped, so the first line
                // for a URL wins.
                if (!seen.Add(url)) continue;
                var country = NiceCountry(f[3].Trim());
                // Tags are trimmed, lowercased and de-duplicated; the display genre text shows at
                // most the first four.
                var tags = f.Length > 4 ? f[4].Split(',').Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct().ToArray() : new string[0];
                var e = new Entry
                {
                    S = new Station { Name = name, Url = url, Country = country, Genres = string.Join(", ", tags.Take(4)) },
                    Code = f[2].Trim().ToUpperInvariant(),
                    Tags = tags
                };
                if (f.Length >= 10)
                {
                    e.Province = f[6].Trim();
                    e.City = f[7].Trim();
                    double lat, lon;
                    // Coordinates are kept only for a named city and only when both parse in
                    // invariant culture; otherwise Lat and Lon stay NaN, which Near filters on.
                    if (e.City.Length > 0 && double.TryParse(f[8], NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                        && double.TryParse(f[9], NumberStyles.Float, CultureInfo.InvariantCulture, out lon)) { e.Lat = lat; e.Lon = lon; }
                    if (e.Province.Length > 0 || e.City.Length > 0) located++;
                }
                // One lowercase text per entry that Search matches words against, so a word can
                // hit name, country, tags, province or city.
                e.Search = (name + " " + country + " " + string.Join(" ", tags) + " " + e.Province + " " + e.City).ToLowerInvariant();
                list.Add(e);
            }
            // Fewer than 1000 entries leaves the current list and places flag untouched.
            if (list.Count < 1000) return false;
            lock (gate) { all = list; hasPlaces = located > 0; }
            return true;
        }

        static List<Entry> Snapshot() { lock (gate) return all; }

        // ---- browsing tables -------------------------------------------------------------------

        public static List<Group> Countries()
        {
            // Stations without a code are left out. The shown name comes from the first entry's
            // country name, or the code when that is empty.
            return Snapshot().Where(e => e.Code.Length > 0).GroupBy(e => e.Code)
                .Select(g => new Group { Code = g.Key, Name = g.First().S.Country.Length > 0 ? g.First().S.Country : g.Key, Count = g.Count() })
                // The Philippines and the United States first, then the rest by name.
                .OrderBy(g => g.Code == "PH" ? 0 : g.Code == "US" ? 1 : 2)
                .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        public static List<Group> Genres()
        {
            var counts = new Dictionary<string, int>();
            foreach (var e in Snapshot()) foreach (var t in e.Tags) counts[t] = counts.TryGetValue(t, out var c) ? c + 1 : 1;
            // A tag becomes a genre only with at least 15 stations and more than one character; a
            // tag seen 14 times is not listed.
            return counts.Where(kv => kv.Value >= 15 && kv.Key.Length > 1)
                .Select(kv => new Group { Name = kv.Key, Code = kv.Key, Count = kv.Value })
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Codes are stored uppercase, so "ph" and "PH" select the same stations.
        /// </summary>
        static IEnumerable<Entry> In(string code) { code = code.ToUpperInvariant(); return Snapshot().Where(e => e.Code == code); }

        /// All stations of a located country first, then its provinces, its cities without a province
        /// and the stations without a place.
        public static List<Group> CountryMenu(Group country)
        {
            var list = In(country.Code).ToList();
            var r = new List<Group>();
            // An empty menu means no station of the country has a province or city, so there is
            // nothing to browse by place.
            if (!list.Any(e => e.Province.Length > 0 || e.City.Length > 0)) return r;
            r.Add(new Group { Kind = GroupKind.AllCountry, Code = country.Code, Name = "All stations in " + country.Name, Count = list.Count, Country = country.Name });
            // Provinces group ignoring case; the shown spelling is the first entry's.
            r.AddRange(list.Where(e => e.Province.Length > 0).GroupBy(e => e.Province, StringComparer.OrdinalIgnoreCase)
                .Select(g => new Group { Kind = GroupKind.Province, Code = country.Code, Country = country.Name, Province = g.First().Province, Name = g.First().Province, Count = g.Count() })
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase));
            r.AddRange(Cities(list.Where(e => e.Province.Length == 0 && e.City.Length > 0), country.Code, country.Name, ""));
            int other = list.Count(e => e.Province.Length == 0 && e.City.Length == 0);
            if (other > 0) r.Add(new Group { Kind = GroupKind.Other, Code = country.Code, Country = country.Name, Name = "Other stations in " + country.Name, Count = other });
            return r;
        }

        public static List<Group> ProvinceMenu(Group prov)
        {
            // A province is matched only inside its own country code, so equal province names in
            // two countries stay apart.
            var list = In(prov.Code).Where(e => Same(e.Province, prov.Province)).ToList();
            var r = new List<Group> { new Group { Kind = GroupKind.AllProvince, Code = prov.Code, Country = prov.Country, Province = prov.Province, Name = "All stations in " + prov.Province, Count = list.Count } };
            r.AddRange(Cities(list.Where(e => e.City.Length > 0), prov.Code, prov.Country, prov.Province));
            return r;
        }

        static IEnumerable<Group> Cities(IEnumerable<Entry> list, string code, string country, string province)
        {
            return list.GroupBy(e => e.City, StringComparer.OrdinalIgnoreCase)
                .Select(g => new Group { Kind = GroupKind.City, Code = code, Country = country, Province = province, City = g.First().City, Name = g.First().City, Count = g.Count(), Lat = g.First().Lat, Lon = g.First().Lon })
                .OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase);
        }

        public static List<Station> Stations(Group g)
        {
            IEnumerable<Entry> q = In(g.Code);
            switch (g.Kind)
            {
                case GroupKind.Province: case GroupKind.AllProvince: q = q.Where(e => Same(e.Province, g.Province)); break;
                // Cities without a province carry an empty Province, and two empty strings compare
                // equal, so they match here too.
                case GroupKind.City: case GroupKind.NearCity: q = q.Where(e => Same(e.Province, g.Province) && Same(e.City, g.City)); break;
                // AllCountry needs no case: it keeps the whole country filter from In.
                case GroupKind.Other: q = q.Where(e => e.Province.Length == 0 && e.City.Length == 0); break;
            }
            // Copies keep callers from changing the stations held in the list.
            return q.Select(e => e.S.Copy()).ToList();
        }

        static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// The nearest cities with stations, closest first.
        /// </summary>
        public static List<Group> Near(double lat, double lon, int count = 60)
        {
            // Cities group by code, province and city so equal names in different places stay
            // apart; each group's distance uses its first entry's coordinates.
            return Snapshot().Where(e => e.City.Length > 0 && !double.IsNaN(e.Lat))
                .GroupBy(e => e.Code + "|" + e.Province + "|" + e.City, StringComparer.OrdinalIgnoreCase)
                .Select(g => { var e = g.First(); return new Group { Kind = GroupKind.NearCity, Code = e.Code, Country = e.S.Country, Province = e.Province, City = e.City, Name = e.City, Count = g.Count(), Lat = e.Lat, Lon = e.Lon, Km = Km(lat, lon, e.Lat, e.Lon) }; })
                .OrderBy(g => g.Km).Take(count).ToList();
        }

        public static double Km(double lat1, double lon1, double lat2, double lon2)
        {
            Func<double, double> Rad = d => d * Math.PI / 180;
            double a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
            // Haversine distance with 12742 km as the earth's diameter; Min(1, …) keeps rounding
            // from putting Asin out of range. Example: two points on the equator 1 degree of
            // longitude apart give about 111 km.
            return 12742 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }

        /// <summary>
        /// Find a city or state/province by name. The place with the most stations wins when two places
        /// are called the same thing.
        /// </summary>
        public static Group FindPlace(string words)
        {
            // Null or fewer than three characters after trimming finds nothing.
            var w = (words ?? "").Trim(); if (w.Length < 3) return null;
            // Cities are tried before provinces. "Quezon" matches "Quezon City" by the added
            // suffix, and "Quezon City" matches either spelling.
            var city = Snapshot().Where(e => e.City.Length > 0
                && (Same(e.City, w) || Same(e.City, w + " City") || Same(e.City.Replace(" City", ""), w)))
                .GroupBy(e => e.Code + "|" + e.Province + "|" + e.City, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            if (city != null)
            {
                var e = city.First();
                return new Group { Kind = GroupKind.City, Code = e.Code, Country = e.S.Country, Province = e.Province, City = e.City, Name = e.City, Count = city.Count() };
            }
            var prov = Snapshot().Where(e => e.Province.Length > 0 && Same(e.Province, w))
                .GroupBy(e => e.Code + "|" + e.Province, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Count()).FirstOrDefault();
            if (prov == null) return null;
            var pe = prov.First();
            return new Group { Kind = GroupKind.Province, Code = pe.Code, Country = pe.S.Country, Province = pe.Province, Name = pe.Province, Count = prov.Count() };
        }

        /// <summary>The names of the first N stations in catalog order.</summary>
        public static List<string> TopNames(int n) { return Snapshot().Take(n).Select(e => e.S.Name).ToList(); }

        /// <summary>The stations of one country.</summary>
        public static List<Station> ByCountry(string code)
        {
            // Unlike In, the code is uppercased for each entry checked; the result is the same.
            return Snapshot().Where(e => e.Code == code.ToUpperInvariant()).Select(e => e.S.Copy()).ToList();
        }

        /// <summary>Stations tagged with a genre.</summary>
        public static List<Station> ByGenre(string tag)
        {
            tag = tag.ToLowerInvariant();
            return Snapshot().Where(e => e.Tags.Contains(tag)).Select(e => e.S.Copy()).ToList();
        }

        /// <summary>
        /// All words must appear, anywhere, case-insensitively: “jazz philippines”, “pinoy”, “92.3” all
        /// work, and matching prefixes first keeps the useful hits on top.
        /// </summary>
        public static List<Station> Search(string words)
        {
            // Words are split on spaces only and lowercased; empty input gives an empty list.
            var w = words.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return new List<Station>();
            var q = string.Join(" ", w);
            // Ranking: names starting with the whole query come first, then names with a word
            // starting with the first query word, then the rest; ties keep catalog order and at
            // most 1000 are returned. For "jazz fm", "Jazz FM Manila" ranks 0, "Smooth Jazz" ranks
            // 1.
            return Snapshot().Where(e => w.All(x => e.Search.Contains(x)))
                .Select((e, i) => new { e, i, n = e.S.Name.ToLowerInvariant() })
                .OrderBy(x => x.n.StartsWith(q) ? 0 : (" " + x.n).Contains(" " + w[0]) ? 1 : 2)
                .ThenBy(x => x.i).Take(1000).Select(x => x.e.S.Copy()).ToList();
        }

        /// <summary>Country names as people usually say them.</summary>
        public static string NiceCountry(string c)
        {
            // A leading "The " is dropped before the long names are compared, so "The United
            // Kingdom Of …" also maps.
            if (c.StartsWith("The ", StringComparison.OrdinalIgnoreCase)) c = c.Substring(4);
            if (c.Equals("United States Of America", StringComparison.OrdinalIgnoreCase)) return "United States";
            if (c.Equals("United Kingdom Of Great Britain And Northern Ireland", StringComparison.OrdinalIgnoreCase)) return "United Kingdom";
            return c;
        }

        /// <summary>
        /// Lat and Lon are NaN when unknown; Province and City are empty strings, not null, when
        /// absent.
        /// </summary>
        class Entry { public Station S; public string Code, Province = "", City = ""; public double Lat = double.NaN, Lon = double.NaN; public string[] Tags; public string Search; }
    }
}
