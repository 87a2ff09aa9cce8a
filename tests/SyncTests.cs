/*
 * Tests the three-way merge of favorites, the private MainForm.RunSync as the program calls it, a
 * stale write to /sync/put and share links. Stations are built from short keys: S turns "a" into
 * name "A" with a local URL ending in "a", and Names lowercases again so expected results read as
 * the same keys. Base sets hold SyncMerge.Key of each URL, the key Merge compares by. The sync
 * tests share the fixture server and use a fresh random account name each, so accounts made by one
 * test never meet another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    /// <summary>Favorites sync, sharing and links, against PriraRa's stand-in server.</summary>
    public class SyncTests : IClassFixture<StubServer>, IDisposable
    {
        readonly StubServer server;
        readonly string oldBase = Online.Base;
        public SyncTests(StubServer server) { this.server = server; Online.Base = server.Api; }
        public void Dispose() { Online.Base = oldBase; }

        static Station S(string key) { return new Station { Name = key.ToUpperInvariant(), Url = "http://127.0.0.1/" + key }; }
        /// <summary>
        /// Empty pieces from doubled spaces are dropped, so L("") gives an empty list.
        /// </summary>
        static List<Station> L(string keys) { return keys.Split(' ').Where(k => k.Length > 0).Select(S).ToList(); }
        static HashSet<string> B(string keys) { return new HashSet<string>(L(keys).Select(s => SyncMerge.Key(s.Url))); }
        static string Names(List<Station> list) { return string.Join(" ", list.Select(s => s.Name.ToLowerInvariant())); }

        [Theory]
        [InlineData("a c", "a b", "a b d", "a d c")]      // removed here, added online, added here
        [InlineData("a c", "a b", "a b", "a c")]          // nobody else changed anything: this copy wins
        [InlineData("a b", null, "b c", "b c a")]         // no base yet: both copies are kept
        public void MergeThreeWays(string local, string baseKeys, string server, string merged)
        {
            // Row one traced: b is in the base but missing locally, so it is removed; d is new on
            // the server and c is new here, so both stay. The result keeps the server's order and
            // appends local-only stations, giving "a d c"; with no base, row three gives server "b
            // c" and then "a".
            Assert.Equal(merged, Names(SyncMerge.Merge(L(local), baseKeys == null ? null : B(baseKeys), L(server))));
        }

        // MainForm.RunSync, as Sync now and the background sync run it.
        static object Run(string name, string pin, List<Station> local, HashSet<string> baseKeys, bool create)
        {
            // RunSync is private and static with parameters name, pin, local list, base keys and a
            // create flag, so it is reached through reflection.
            return typeof(MainForm).GetMethod("RunSync", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { name, pin, local, baseKeys, create });
        }
        /// <summary>
        /// The result's Problem, WrongPin and Favorites are read as public fields by name.
        /// </summary>
        static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name).GetValue(o); }

        [Fact]
        public void SyncAnswersAsTheProgramReadsThem()
        {
            string name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Creating the account with favorites "a b" gives no problem and returns the same
            // list.
            var made = Run(name, "123456", L("a b"), null, true);
            Assert.Null(Field<string>(made, "Problem"));
            Assert.Equal("a b", Names(Field<List<Station>>(made, "Favorites")));

            // Creating a name that already exists reports it as taken without flagging a wrong
            // PIN.
            var taken = Run(name, "654321", L("x"), null, true);
            Assert.Contains("taken", Field<string>(taken, "Problem"));
            Assert.False(Field<bool>(taken, "WrongPin"));

            var wrong = Run(name, "000000", L("a b"), B("a b"), false);
            Assert.Equal("The PIN for " + name + " is wrong.", Field<string>(wrong, "Problem"));
            Assert.True(Field<bool>(wrong, "WrongPin"));

            // An unknown account name is reported the same way as a wrong PIN.
            var unknown = Run("nobody-" + name, "123456", L("a"), null, false);
            Assert.True(Field<bool>(unknown, "WrongPin"));

            // Another device adds c; this one, with the old base, adds d: both stay.
            Assert.Equal("a b c", Names(Field<List<Station>>(Run(name, "123456", L("a b c"), B("a b"), false), "Favorites")));
            // The server now holds "a b c" while this copy still has base "a b": c is not in the
            // base, so it is kept, and the local d is added, giving "a b c d".
            Assert.Equal("a b c d", Names(Field<List<Station>>(Run(name, "123456", L("a b d"), B("a b"), false), "Favorites")));
        }

        [Fact]
        public void AConflictAnswerCarriesTheCurrentList()
        {
            string name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Run(name, "123456", L("a"), null, true);
            // The account was created at version 1, so a put claiming version 0 is stale and is
            // refused with 409.
            var stale = Online.Post("/sync/put", new Dictionary<string, object> { { "name", name }, { "pin", "123456" }, { "version", 0 }, { "favorites", new[] { S("z").ToLine() } } });
            Assert.Equal(409, stale.Status);
            Assert.Equal(new[] { S("a").ToLine() }, stale.Lines("favorites"));
            // The conflict answer carries the stored list and its version so the caller can merge
            // and retry.
            Assert.Equal(1, stale.Int("version"));
        }

        [Fact]
        public void ShareLinksComeBackAsTheStation()
        {
            // The name and URL contain &, =, %, ? and spaces, so the round trip checks escaping in
            // both fields.
            var s = new Station { Name = "Rock & Roll = 100%", Url = "http://127.0.0.1:8400/stream/1.mp3?a=1&b=2", Country = "Philippines" };
            var back = Online.FromLink(Online.ShareLink(s));
            Assert.Equal(s.Name, back.Name);
            Assert.Equal(s.Url, back.Url);
            Assert.Equal("Philippines", back.Country);
            // Surrounding quotes and an uppercase scheme are accepted, and a link without a name
            // uses the decoded URL as the station name.
            Assert.Equal("http://x.test/a", Online.FromLink("\"RADIOGO:play?u=http%3A%2F%2Fx.test%2Fa\"").Name);
        }

        [Theory]
        [InlineData("")]
        [InlineData("radiogo:play")]
        [InlineData("https://example.com/listen?u=http://x.test/a")]
        [InlineData("radiogo:play?n=Love")]
        [InlineData("radiogo:play?u=ftp://x.test/a")]
        [InlineData("radiogo:play?u=http://x.test/a%20b")]
        public void BrokenLinksGiveNoStation(string link)
        {
            // Rejected cases: empty text, no query, another scheme, no u parameter, a non-http URL
            // and a URL that decodes to contain a space.
            Assert.Null(Online.FromLink(link));
        }
    }
}
