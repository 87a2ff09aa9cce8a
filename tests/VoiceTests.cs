/*
 * Checks Voice.Parse, which turns a heard sentence into a command kind, a text and a number, and
 * Voice.Find, which picks a station for spoken text. Find is given an IStations built from a real
 * MainForm whose private favorites and history lists are filled by reflection. The catalog is
 * downloaded from the fixture server into the static Catalog before each use. Find returns null
 * when nothing fits and marks a match as not Sure when it rests on only part of a name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    public class VoiceTests : IClassFixture<StubServer>
    {
        readonly StubServer server;
        public VoiceTests(StubServer server) { this.server = server; }

        [Theory]
        [InlineData("play Love Radio", "Play", "Love Radio", 0)]
        [InlineData("Play news from the Philippines.", "Play", "news from the Philippines", 0)]
        [InlineData("stop", "Stop", "", 0)]
        [InlineData("play", "Resume", "", 0)]
        [InlineData("next", "Next", "", 0)]
        [InlineData("previous", "Previous", "", 0)]
        [InlineData("Louder!", "VolumeUp", "", 0)]
        [InlineData("volume down", "VolumeDown", "", 0)]
        [InlineData("start recording", "RecordStart", "", 0)]
        [InlineData("stop recording", "RecordStop", "", 0)]
        [InlineData("What is playing?", "WhatsPlaying", "", 0)]
        [InlineData("what's the weather", "Weather", "", 0)]
        [InlineData("last station", "Last", "", 0)]
        [InlineData("sleep in 30 minutes", "Sleep", "", 30)]
        [InlineData("sleep in forty-five minutes", "Sleep", "", 45)]
        [InlineData("sleep in two hours", "Sleep", "", 120)]
        [InlineData("sleep off", "Sleep", "", 0)]
        [InlineData("favorite 2", "Favorite", "", 2)]
        [InlineData("favorite number three", "Favorite", "", 3)]
        [InlineData("sing me a song", "Unknown", "sing me a song", 0)]
        [InlineData("sleep in a while", "Unknown", "sleep in a while", 0)]
        public void ParseUnderstandsEveryKind(string heard, string kind, string what, int number)
        {
            // Case and trailing punctuation are ignored; a bare "play" means Resume, number words
            // are read, and hours become minutes, so "two hours" gives 120.
            var c = Voice.Parse(heard);
            Assert.Equal(kind, c.Kind.ToString());
            Assert.Equal(what, c.What);
            Assert.Equal(number, c.Number);
        }

        /// <summary>
        /// Catalog.Url is static, so every caller downloads the same catalog from this fixture's
        /// server before building the form.
        /// </summary>
        Voice.IStations Lists(params Station[] favorites)
        {
            Catalog.Url = server.Url + "/radio/stations-places.txt";
            Assert.True(Catalog.Download());
            var form = new MainForm();
            // History is set to an empty list as well, so only the given favorites can match
            // before the catalog.
            typeof(MainForm).GetField("favorites", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new List<Station>(favorites));
            typeof(MainForm).GetField("history", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new List<Station>());
            var type = typeof(MainForm).GetNestedType("AppStations", BindingFlags.NonPublic);
            // AppStations is a private nested type whose constructor takes the form, so it is
            // created through Activator.
            return (Voice.IStations)Activator.CreateInstance(type, form);
        }

        [Fact]
        public void FindNamesFavoritesFirstThenTheCatalog()
        {
            using (new TempApp())
            {
                var mine = new Station { Name = "Love Radio", Url = "http://127.0.0.1/my-love" };
                var st = Lists(mine);
                var f = Voice.Find("love radio", st);
                // An exact name in favorites wins over the catalog station of the same name, and
                // the very same object is returned.
                Assert.Same(mine, f.Station);
                Assert.True(f.Sure);

                f = Voice.Find("Love Radio Davao", st);
                // A longer name not among the favorites is found in the catalog.
                Assert.Equal(server.Url + "/stream/love-radio-davao.mp3", f.Station.Url);
                Assert.True(f.Sure);
            }
        }

        [Fact]
        public void FindGenreCountryAndPlace()
        {
            using (new TempApp())
            {
                var st = Lists();
                var christian = Voice.Find("Christian music", st);
                Assert.True(christian.Sure);
                // A genre phrase picks one station from that genre's catalog list with certainty.
                Assert.Contains(christian.Station.Url, Catalog.ByGenre("christian").ConvertAll(s => s.Url));

                var news = Voice.Find("news from the Philippines", st);
                Assert.True(news.Sure);
                Assert.Contains(news.Station.Url, Catalog.ByGenre("news").ConvertAll(s => s.Url));
                // "news from the Philippines" has to satisfy both the genre and the country.
                Assert.Equal("Philippines", news.Station.Country);

                var davao = Voice.Find("radio in Davao", st);
                Assert.True(davao.Sure);
                // "radio in Davao" is read as a place and answered from that place's stations.
                Assert.Contains(davao.Station.Url, Catalog.Stations(Catalog.FindPlace("Davao")).ConvertAll(s => s.Url));
            }
        }

        [Fact]
        public void FindIsDoubtfulOnPartOfANameAndEmptyOnNothing()
        {
            using (new TempApp())
            {
                var st = Lists();
                var f = Voice.Find("love", st);
                // Part of a name still returns a station, but Sure is false so the caller can ask
                // first.
                Assert.False(f.Sure);
                Assert.StartsWith("Love Radio", f.Station.Name);
                Assert.Null(Voice.Find("zzyzx quux", st));
                // A known genre with an unknown place gives null rather than ignoring the place.
                Assert.Null(Voice.Find("jazz from Atlantis", st));
            }
        }
    }
}
