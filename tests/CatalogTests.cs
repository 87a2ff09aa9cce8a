/*
 * Tests Catalog and StationApi against the station lists of the stub server. The cases are a list
 * with places, a first download that fails and a later one that works, a stale saved list that
 * still answers when the download fails, and a list with no place data. Each test runs in a
 * TempApp, so saved lists land in a new empty folder. Catalog keeps its loaded list in static
 * state, which is why Forget resets it and why the test assembly runs tests one at a time.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    public class CatalogTests : IClassFixture<StubServer>
    {
        readonly StubServer server;
        public CatalogTests(StubServer server) { this.server = server; }

        /// <summary>
        /// Replaces the private static field "all" with a new empty instance of its type, so the
        /// test starts as if no list had been loaded. Activator.CreateInstance needs that type to
        /// have a parameterless constructor.
        /// </summary>
        static void Forget()
        {
            var all = typeof(Catalog).GetField("all", BindingFlags.NonPublic | BindingFlags.Static);
            all.SetValue(null, Activator.CreateInstance(all.FieldType));
        }

        [Fact]
        public void CountriesOpenOnProvincesCitiesAndOtherStations()
        {
            using (new TempApp())
            {
                Catalog.Url = server.Url + "/radio/stations-places.txt";
                Assert.True(Catalog.Download());
                Assert.True(Catalog.HasPlaces);
                // A list that was just downloaded and has places is not due a refresh; compare the
                // list without places at the end.
                Assert.False(Catalog.NeedsRefresh);

                var countries = StationApi.Countries();
                Assert.Equal(new[] { "PH", "US" }, countries.Take(2).Select(g => g.Code));
                Assert.Equal("United States", countries[1].Name);
                Assert.All(countries, g => Assert.Equal(GroupKind.Country, g.Kind));

                var ph = Catalog.CountryMenu(countries[0]);
                Assert.Equal(GroupKind.AllCountry, ph[0].Kind);
                // The AllCountry entry heads the menu and carries the country's whole count.
                Assert.Equal(countries[0].Count, ph[0].Count);
                Assert.Contains(ph, g => g.Kind == GroupKind.Province && g.Province == "Davao del Sur");
                // A city can sit directly under its country with an empty Province, next to the
                // province entries.
                Assert.Contains(ph, g => g.Kind == GroupKind.City && g.City == "Zamboanga City" && g.Province == "");
                var other = ph.Last();
                Assert.Equal(GroupKind.Other, other.Kind);
                // The Other group comes last, and its count matches the number of stations
                // Stations returns for it.
                Assert.Equal(other.Count, Catalog.Stations(other).Count);

                var davao = Catalog.ProvinceMenu(ph.First(g => g.Province == "Davao del Sur"));
                Assert.Equal(GroupKind.AllProvince, davao[0].Kind);
                var city = davao.First(g => g.City == "Davao City");
                var stations = Catalog.Stations(city);
                Assert.Equal(city.Count, stations.Count);
                Assert.Contains(stations, s => s.Name == "Love Radio Davao");

                var near = Catalog.Near(7.07, 125.61);
                // Near gives cities ordered by distance, nearest first; from 7.07, 125.61 that is
                // Davao City, then Digos.
                Assert.Equal(new[] { "Davao City", "Digos" }, near.Take(2).Select(g => g.City));
                Assert.Equal(near.OrderBy(g => g.Km).Select(g => g.Km), near.Select(g => g.Km));
                Assert.Equal(GroupKind.NearCity, near[0].Kind);

                var canada = countries.First(g => g.Code == "CA");
                // A country without place entries has an empty menu, but Stations still lists all
                // its stations.
                Assert.Empty(Catalog.CountryMenu(canada));
                Assert.Equal(canada.Count, Catalog.Stations(canada).Count);
            }
        }

        [Fact]
        public void WithoutACatalogStationApiDownloadsOnceThenSaysSo()
        {
            using (new TempApp())
            {
                Forget();
                // FreePort returns a port that was just released, so normally nothing listens
                // there and the download fails.
                Catalog.Url = "http://127.0.0.1:" + StubServer.FreePort() + "/stations-places.txt";
                // StationApi triggers a download when there is no list and turns the failure into
                // this InvalidOperationException; once the URL works, the next call downloads and
                // answers.
                var e = Assert.Throws<InvalidOperationException>(() => StationApi.Search("love"));
                Assert.Equal("The station list could not be downloaded.", e.Message);

                Catalog.Url = server.Url + "/radio/stations-places.txt";
                Assert.Equal("Love Radio", StationApi.Search("love radio")[0].Name);
                Assert.False(StationApi.LastFromCache);
            }
        }

        [Fact]
        public void AStaleSavedListAnswersAndIsMarkedAsSaved()
        {
            using (new TempApp())
            {
                Forget();
                Directory.CreateDirectory(Storage.CacheDir);
                string cache = Path.Combine(Storage.CacheDir, "stations-places.txt");
                File.WriteAllText(cache, new WebClient().DownloadString(server.Url + "/radio/stations-places.txt"));
                // Back-dating the saved file by three days makes it count as stale, so
                // NeedsRefresh is true right after LoadCache.
                File.SetLastWriteTime(cache, DateTime.Now.AddDays(-3));
                Assert.True(Catalog.LoadCache());
                Assert.True(Catalog.NeedsRefresh);

                Catalog.Url = "http://127.0.0.1:" + StubServer.FreePort() + "/stations-places.txt";
                // A failed Download throws a WebException instead of returning false, and the list
                // loaded from the cache stays in use.
                Assert.ThrowsAny<WebException>(() => Catalog.Download());
                // The lower-case code "ph" still finds stations, and LastFromCache reports that
                // the answer came from the saved list.
                Assert.NotEmpty(StationApi.ByCountry("ph"));
                Assert.True(StationApi.LastFromCache);
            }
        }

        [Fact]
        public void AListWithoutPlacesStillGivesCountriesAndTheirStations()
        {
            using (new TempApp())
            {
                Catalog.Url = server.Url + "/radio/stations.txt";
                Assert.True(Catalog.Download());
                Assert.False(Catalog.HasPlaces);
                // A list without place data is due a refresh even right after it was downloaded.
                Assert.True(Catalog.NeedsRefresh);
                var ph = StationApi.Countries()[0];
                Assert.Equal(ph.Count, StationApi.ByCountry(ph.Code).Count);
                Assert.Empty(Catalog.CountryMenu(ph));
            }
        }
    }
}
