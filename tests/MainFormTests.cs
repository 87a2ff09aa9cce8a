/*
 * Drives MainForm through its private members by reflection, with the stub server as the station
 * list and API. The constructor points NVDA_LOG and BASS_LOG at temporary files. Said reads the
 * last line of the speech file, and the alarm test reads the volume lines of the other file. It
 * writes a settings.txt with the stub URLs, the current announcement id marked as seen and fading
 * off. Then it shows the form and pumps messages until the catalog is ready. Every test gets a new
 * form, folder and log files, and Dispose closes and deletes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    /// <summary>The main window's jobs, as its keys and its clock run them, against the stand-ins.</summary>
    public class MainFormTests : IClassFixture<StubServer>, IDisposable
    {
        readonly StubServer server;
        readonly TempApp app = new TempApp();
        readonly string speech = Path.GetTempFileName(), bass = Path.GetTempFileName();
        readonly MainForm form;

        public MainFormTests(StubServer server)
        {
            this.server = server;
            Environment.SetEnvironmentVariable("NVDA_LOG", speech);
            Environment.SetEnvironmentVariable("BASS_LOG", bass);
            // The current announcement id is read from the API and saved as NewsSeen, so the form
            // treats that announcement as already seen.
            var news = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new WebClient().DownloadString(server.Api + "/announcement"));
            File.WriteAllLines(Path.Combine(app.Dir, "settings.txt"), new[] {
                "CatalogUrl=" + server.Url + "/radio/stations-places.txt", "ApiUrl=" + server.Api, "NewsSeen=" + news["id"], "Fade=False" });
            form = new MainForm();
            form.Show();
            // Also waits for the catalog URL to point at this stub server and for the list not to
            // be due a refresh, since Catalog is static and may still hold an earlier test's
            // state.
            Assert.True(Ui.Until(() => Catalog.Ready && Catalog.Url.StartsWith(server.Url) && !Catalog.NeedsRefresh));
        }

        public void Dispose()
        {
            if (!form.IsDisposed) form.Close();
            form.Dispose();
            app.Dispose();
            File.Delete(speech);
            File.Delete(bass);
        }

        /// <summary>
        /// Get, Set and Call reach private members by name; a misspelled name gives a null field or
        /// method and so a NullReferenceException.
        /// </summary>
        T Get<T>(string name) { return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form); }
        void Set(string name, object value) { typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value); }
        /// <summary>
        /// Call also searches static methods; exceptions thrown by the called method arrive wrapped
        /// in a TargetInvocationException.
        /// </summary>
        object Call(string name, params object[] args) { return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).Invoke(form, args); }
        /// <summary>
        /// Calls the key handler directly with a list as sender, so no focus or real key press is
        /// needed.
        /// </summary>
        void Key(string list, Keys keys) { Call("ListKeyDown", Get<ListBox>(list), new KeyEventArgs(keys)); }
        void Type(string list, char c) { Call("ListKeyPress", Get<ListBox>(list), new KeyPressEventArgs(c)); }
        string Said { get { var lines = File.ReadAllLines(speech); return lines.Length > 0 ? lines.Last() : ""; } }
        Settings Cfg { get { return Get<Settings>("cfg"); } }
        Player Player { get { return Get<Player>("player"); } }
        /// <summary>
        /// The escaped name goes into the query string, so stations sharing one stream path still
        /// have distinct URLs.
        /// </summary>
        Station S(string name, string path = "/stream/1.mp3") { return new Station { Name = name, Url = server.Url + path + "?" + Uri.EscapeDataString(name), Country = "Philippines" }; }

        [Fact]
        public void AFirstStartShowsTheExampleFavoriteAndExitKeepsTheTab()
        {
            // With no favorites file in the new folder, the first start shows the example favorite
            // and saves it.
            Assert.Equal("Shine Radio", ((Station)Get<ListBox>("favList").Items[0]).Name);
            Assert.Contains("Shine Radio", File.ReadAllText(Storage.FavoritesFile));
            Get<TabControl>("tabs").SelectedIndex = 3;
            form.Close();
            // Closing the form saves the selected tab, which Settings.Load reads back.
            Assert.Equal(3, Settings.Load().LastTab);
        }

        [Fact]
        public void FavoritesMoveWithCtrlArrowsAndDeleteRemoves()
        {
            Set("favorites", new List<Station> { S("Alpha"), S("Bravo"), S("Charlie") });
            Call("SaveFavorites");
            var fav = Get<ListBox>("favList");
            Call("GoTab", 0);
            Call("FillStations", fav, Get<List<Station>>("favorites"), true);
            fav.Focus();
            Assert.True(Ui.Until(() => fav.Focused, 3000));
            var key = new Message();
            var args = new object[] { key, Keys.Control | Keys.Down };
            // ProcessCmdKey returns true when it handled the key, here Ctrl+Down on the focused
            // favorites list, which moves Alpha from place 1 to place 2.
            Assert.True((bool)typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
            Assert.Equal("Moved to number 2", Said);
            // The volume is still 80, so Ctrl+Down did not also change the volume.
            Assert.Equal(80, Cfg.Volume);
            // After the move the list reads Bravo, Alpha, Charlie with Alpha selected, so Delete
            // removes Alpha and the saved file keeps Bravo and Charlie.
            Key("favList", Keys.Delete);
            Assert.Equal("Removed Alpha from favorites", Said);
            Assert.Equal(new[] { "Bravo", "Charlie" }, Storage.LoadStations(Storage.FavoritesFile).Select(s => s.Name));

            // Ctrl+D on a station of another list adds it, and again removes it.
            Call("GoTab", 3);
            Call("FillStations", Get<ListBox>("historyList"), new List<Station> { S("Delta") }, true);
            // ToggleFavorite works on the selected station of the history list shown on tab 3.
            Call("ToggleFavorite");
            Assert.Equal("Added Delta to favorites", Said);
            Assert.Equal("Delta", Storage.LoadStations(Storage.FavoritesFile).Last().Name);
            Call("ToggleFavorite");
            // The second toggle removes Delta again, leaving the two favorites.
            Assert.Equal(2, Storage.LoadStations(Storage.FavoritesFile).Count);
        }

        [Fact]
        public void HistoryKeepsTheFiftyNewestOnceEach()
        {
            // Newest first: after 55 additions the list runs Station 54 down to Station 5. Adding
            // Station 53 again moves it to the top instead of duplicating it, and the list stays
            // capped at 50.
            for (int i = 0; i < 55; i++) Call("AddHistory", S("Station " + i));
            Call("AddHistory", S("Station 53"));
            var history = Storage.LoadStations(Storage.HistoryFile);
            Assert.Equal(50, history.Count);
            Assert.Equal(new[] { "Station 53", "Station 54", "Station 52" }, history.Take(3).Select(s => s.Name));
            Call("GoTab", 3);
            // Delete removes the selected entry, here the first, Station 53, so Station 54 moves
            // up to first place.
            Key("historyList", Keys.Delete);
            Assert.Equal("Station 54", Storage.LoadStations(Storage.HistoryFile)[0].Name);
        }

        [Fact]
        public void TypingJumpsToTheNextStationStartingWithTheLetters()
        {
            Call("FillStations", Get<ListBox>("favList"), new List<Station> { S("Alpha"), S("Bravo"), S("Beta"), S("Charlie") }, true);
            Call("GoTab", 0);
            // From Alpha at index 0, "b" jumps to the next name starting with b, Bravo at index 1.
            Type("favList", 'b');
            Assert.Equal(1, Get<ListBox>("favList").SelectedIndex);
            // Resetting typedAt makes the next letter start a new search instead of extending the
            // typed text.
            Set("typedAt", DateTime.MinValue);
            // "b" again, as a new search, goes on from Bravo to Beta at index 2.
            Type("favList", 'b');
            Assert.Equal(2, Get<ListBox>("favList").SelectedIndex);
            // Without a reset, "e" extends the text to "be", which Beta at index 2 still matches,
            // so the selection stays.
            Type("favList", 'e');
            Assert.Equal(2, Get<ListBox>("favList").SelectedIndex);
            Set("typedAt", DateTime.MinValue);
            Type("favList", 'z');
            // When nothing matches, the selection stays and the message is spoken with the typed
            // letters.
            Assert.Equal("No station starts with z", Said);
        }

        [Fact]
        public void CountriesOpenLevelsAndBackspaceReselects()
        {
            Call("GoTab", 1);
            var list = Get<ListBox>("countryList");
            Assert.True(Ui.Until(() => list.Items.Count > 5));
            // The country list opens with a Near me entry before the countries.
            Assert.Equal("Near me", list.Items[0].ToString());
            list.SelectedIndex = 1;
            Key("countryList", Keys.Enter);
            Assert.Equal(GroupKind.AllCountry, ((Group)list.Items[0]).Kind);
            list.SelectedIndex = list.Items.Cast<Group>().ToList().FindIndex(g => g.Province == "Davao del Sur");
            Key("countryList", Keys.Enter);
            list.SelectedIndex = list.Items.Cast<Group>().ToList().FindIndex(g => g.City == "Davao City");
            Key("countryList", Keys.Enter);
            // Opening the city lists its stations and speaks its name and count; the stub data has
            // 32 stations there.
            Assert.Equal("Stations in Davao City, 32 stations.", Said);
            Assert.IsType<Station>(list.Items[0]);
            // Each Backspace goes up one level and reselects the entry that was opened: first
            // Davao City, then Davao del Sur, then Philippines among the countries, where
            // "Countries" is spoken.
            Key("countryList", Keys.Back);
            Assert.Equal("Davao City", ((Group)list.SelectedItem).City);
            Key("countryList", Keys.Back);
            Key("countryList", Keys.Back);
            Assert.Equal("Philippines", ((Group)list.SelectedItem).Name);
            Assert.Equal("Countries", Said);
        }

        [Fact]
        public void SearchNeedsTwoLetters()
        {
            Call("GoTab", 2);
            var box = Get<TextBox>("searchBox");
            // The text is trimmed before it is counted, so " l " counts as one letter and no
            // search starts.
            box.Text = " l ";
            Call("DoSearch");
            Assert.Equal("Type at least 2 letters.", Said);
            box.Text = "love radio";
            Call("DoSearch");
            // The search runs asynchronously, so the test pumps messages until the result count is
            // spoken.
            Assert.True(Ui.Until(() => Said == "2 stations found."));
            Assert.Equal("Love Radio", ((Station)Get<ListBox>("searchList").Items[0]).Name);
        }

        [Fact]
        public void VolumeStopsAtTheTopUnlessBoostedAndUnmutes()
        {
            Cfg.Volume = 98;
            // 98 plus 5 stops at 100, and the message says it is the highest when boost is off.
            Call("ChangeVolume", 5);
            Assert.Equal("Volume 100 percent, the highest", Said);
            Cfg.AllowBoost = true;
            Call("ToggleMute");
            Assert.Equal("Muted", Said);
            // With boost on, 100 plus 12 steps of 5 would be 160 but stops at 150, and the first
            // change also ends the mute.
            for (int i = 0; i < 12; i++) Call("ChangeVolume", 5);
            Assert.Equal(150, Cfg.Volume);
            Assert.False(Cfg.Muted);
            Call("ChangeVolume", -1);
            Assert.Equal("Volume 149 percent", Said);
        }

        [Fact]
        public void TheSleepTimerStopsTheRadioAndTheAlarmStartsIt()
        {
            Call("StartStation", S("Love Radio", "/stream/love-radio.mp3"));
            Assert.True(Ui.Until(() => Player.Playing), Said);
            // A sleep end one second in the past makes the next Tick stop the radio.
            Set("sleepEnd", (DateTime?)DateTime.Now.AddSeconds(-1));
            Call("Tick");
            Assert.Equal("Sleep timer: stopping the radio.", Said);
            Assert.True(Ui.Until(() => !Player.Playing && !Player.Connecting, 8000));

            var now = DateTime.Now;
            // A one-time alarm for the current hour and minute, so the next Tick starts it.
            Cfg.AlarmOn = true; Cfg.AlarmDaily = false; Cfg.AlarmHour = now.Hour; Cfg.AlarmMinute = now.Minute;
            Cfg.AlarmName = "Wake Up FM"; Cfg.AlarmUrl = server.Url + "/stream/2.mp3";
            Call("Tick");
            Assert.True(Ui.Until(() => Player.Playing));
            Assert.Equal("Wake Up FM", Player.Current.Name);
            // It starts low and rises, though fading is off in the settings.
            Assert.EndsWith("slides to 0.80 in 1500 ms", File.ReadAllLines(bass).Last(l => l.StartsWith("volume")));
            // A one-time alarm switches itself off in the saved settings, and AlarmLastDay records
            // today's date.
            Assert.False(Settings.Load().AlarmOn);
            Assert.Equal(now.ToString("yyyy-MM-dd"), Cfg.AlarmLastDay);
        }
    }
}
