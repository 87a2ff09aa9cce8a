/*
 * Exercises the weather lookup, the update check and the location lookup through the shared static
 * Online.Base address. Each test points that address at the class fixture's API, at a Canned
 * answer or at a freshly chosen free local port. The constructor sets the fixture's API and
 * Dispose puts back the value read when the instance was built, so a test that reassigns the base
 * mid-way does not carry it into later tests. Failure cases expect IOException rather than a null
 * or empty result.
 */
using System;
using System.IO;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    /// <summary>Weather, updates and the location, against PriraRa's stand-in server or a fixed answer.</summary>
    public class ServicesTests : IClassFixture<StubServer>, IDisposable
    {
        readonly StubServer server;
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the base as it was
        /// before the fixture's address replaced it.
        /// </summary>
        readonly string oldBase = Online.Base;
        public ServicesTests(StubServer server) { this.server = server; Online.Base = server.Api; }
        public void Dispose() { Online.Base = oldBase; }

        /// <summary>
        /// A new port is chosen on every read, so each failure case aims at its own address.
        /// </summary>
        static string Nowhere { get { return "http://127.0.0.1:" + StubServer.FreePort(); } }

        [Fact]
        public void PlaceLinesRoundTripAndBrokenOnesAreNull()
        {
            // Lines are name, latitude and longitude joined by '|', and ToLine rebuilds the same
            // text.
            var p = Weather.Place.FromLine("Davao City|7.0731|125.6128");
            Assert.Equal("Davao City", p.Name);
            Assert.Equal(7.0731, p.Lat);
            Assert.Equal(125.6128, p.Lon);
            Assert.Equal("Davao City|7.0731|125.6128", p.ToLine());
            Assert.Null(Weather.Place.FromLine(""));
            Assert.Null(Weather.Place.FromLine(null));
            // A latitude that is not a number and an empty name both give null instead of
            // throwing.
            Assert.Null(Weather.Place.FromLine("Davao City|north|125.6"));
            Assert.Null(Weather.Place.FromLine("|7.07|125.61"));
        }

        [Fact]
        public void SearchFindsPlacesAndNowSaysTheWeather()
        {
            var found = Weather.Search("Davao");
            Assert.Equal("Davao City", found[0].Name);
            Assert.Empty(Weather.Search("Atlantis"));
            Assert.Matches(@"^Davao City: \d+ degrees, [a-z ]+, wind \d+ kilometres an hour\.$", Weather.Now(found[0]));
        }

        [Fact]
        public void NowReadsTheAnswerAndFailsWithoutOne()
        {
            using (var c = new Canned(200, "{\"temperature\": 31.4, \"description\": \"partly cloudy\", \"wind\": 12.0}"))
            {
                Online.Base = c.Url.TrimEnd('/');
                // The service's 31.4 degrees and 12.0 km/h are shown as whole numbers, 31 and 12.
                Assert.Equal("Davao City: 31 degrees, partly cloudy, wind 12 kilometres an hour.",
                    Weather.Now(new Weather.Place { Name = "Davao City", Lat = 7.07, Lon = 125.61 }));
            }
            Online.Base = Nowhere;
            Assert.Throws<IOException>(() => Weather.Search("Davao"));
            // A Place with only a name still reaches the network and fails with the same
            // IOException.
            Assert.Throws<IOException>(() => Weather.Now(new Weather.Place { Name = "Davao City" }));
        }

        [Fact]
        public void CheckOffersOnlyANewerVersion()
        {
            var info = Updater.Check();
            // The fixture offers a version above Updater.Current, so Check returns its details.
            Assert.True(new Version(info.Version) > Updater.Current);
            Assert.StartsWith(server.Api + "/download/", info.Url);
            Assert.NotEmpty(info.Notes);
            using (var c = new Canned(200, "{\"version\": \"" + Updater.CurrentText + "\", \"notes\": \"\", \"url\": \"\"}"))
            {
                Online.Base = c.Url.TrimEnd('/');
                // A server offering exactly the current version is not an update, so Check returns
                // null.
                Assert.Null(Updater.Check());
            }
            Online.Base = Nowhere;
            Assert.Throws<IOException>(() => Updater.Check());
        }

        [Fact]
        public void LocatorFallsBackToTheWeatherPlace()
        {
            // The variable is cleared first so the fallback to the weather place is tested
            // whatever the environment holds.
            Environment.SetEnvironmentVariable("RADIOGO_LOCATION", null);
            var p = Locator.Find("Cebu City|10.3157|123.8854");
            Assert.Equal("Cebu City", p.From);
            Assert.Equal(10.3157, p.Lat);
            Assert.Null(Locator.Find(""));

            Environment.SetEnvironmentVariable("RADIOGO_LOCATION", "7.07,125.61");
            // Environment variables are process-wide, so finally clears it even when the assertion
            // fails.
            try { Assert.Equal("your location", Locator.Find("Cebu City|10.3157|123.8854").From); }
            finally { Environment.SetEnvironmentVariable("RADIOGO_LOCATION", null); }
        }
    }
}
