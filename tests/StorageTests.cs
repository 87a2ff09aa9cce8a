/*
 * Checks that Settings and station lists are written to files and read back unchanged. Each test
 * runs inside a TempApp whose Dir is where settings.txt and the Recordings folder end up.
 * Settings.Load gives defaults when the file is absent and keeps a default for any line it cannot
 * use. Station files get a '#' header line and then one '|'-separated station per line.
 */
using System.Collections.Generic;
using System.IO;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    public class StorageTests
    {
        [Fact]
        public void SettingsAreKeptBesideTheExeAndReadBack()
        {
            using (var app = new TempApp())
            {
                var s = Settings.Load();
                // With no settings file yet, Volume starts at 80 and RecordDir falls back to a
                // Recordings folder beside the program.
                Assert.Equal(80, s.Volume);
                Assert.Equal(Path.Combine(app.Dir, "Recordings"), s.RecordDir);
                // Volume 135 and Balance -40 come back unchanged, so Save and Load do not clamp
                // them.
                s.Volume = 135; s.Muted = true; s.Equalizer = "Voice"; s.Balance = -40; s.LastTab = 2;
                s.LastName = "Love Radio"; s.WeatherPlace = "Davao City|7.07|125.61"; s.RecordFolder = "/tmp/rec";
                s.ApiUrl = "http://127.0.0.1:9/api";
                s.Save();
                Assert.True(File.Exists(Path.Combine(app.Dir, "settings.txt")));

                var back = Settings.Load();
                Assert.Equal(135, back.Volume);
                Assert.True(back.Muted);
                Assert.Equal("Voice", back.Equalizer);
                Assert.Equal(-40, back.Balance);
                Assert.Equal(2, back.LastTab);
                Assert.Equal("Love Radio", back.LastName);
                Assert.Equal("Davao City|7.07|125.61", back.WeatherPlace);
                // RecordFolder was set but RecordDir is read back, so RecordDir returns the chosen
                // folder once one is set.
                Assert.Equal("/tmp/rec", back.RecordDir);
                Assert.Equal("http://127.0.0.1:9/api", back.ApiUrl);
            }
        }

        [Fact]
        public void BrokenSettingLinesKeepTheirDefaults()
        {
            using (var app = new TempApp())
            {
                // The lines cover a value that is not a number, one that is not a boolean, an
                // unknown key, a line with no '=' and a value that itself holds '='.
                File.WriteAllText(Path.Combine(app.Dir, "settings.txt"), "Volume=loud\nFade=maybe\nNoSuchSetting=1\ngarbage\nDevice=USB=2\n");
                var s = Settings.Load();
                Assert.Equal(80, s.Volume);
                Assert.True(s.Fade);
                // Only the first '=' splits key from value, so the value keeps "USB=2".
                Assert.Equal("USB=2", s.Device);
            }
        }

        [Fact]
        public void StationFilesKeepOneStationALineUnderAHeader()
        {
            using (var app = new TempApp())
            {
                var list = new List<Station>
                {
                    new Station { Name = "Love Radio", Url = "http://127.0.0.1/love.mp3", Country = "Philippines", Genres = "pop" },
                    new Station { Name = "Rock|Pop", Url = "http://127.0.0.1/rock.mp3" }
                };
                Assert.True(Storage.SaveStations(Storage.FavoritesFile, list, "Radio Go favorites"));
                var lines = File.ReadAllLines(Storage.FavoritesFile);
                // The '|' in "Rock|Pop" becomes '/' because '|' separates fields, and missing
                // country and genres are written as empty fields.
                Assert.Equal(new[] { "# Radio Go favorites", "Love Radio|http://127.0.0.1/love.mp3|Philippines|pop", "Rock/Pop|http://127.0.0.1/rock.mp3||" }, lines);

                var back = Storage.LoadStations(Storage.FavoritesFile);
                Assert.Equal(new[] { "Love Radio", "Rock/Pop" }, back.ConvertAll(s => s.Name));
                // A list file that was never written loads as an empty list, not null.
                Assert.Empty(Storage.LoadStations(Storage.HistoryFile));
            }
        }

        [Fact]
        public void SavingFailsWhenTheFolderIsGone()
        {
            using (var app = new TempApp())
            {
                // AppDir points at a folder that does not exist, so both the writability check and
                // the save return false instead of throwing.
                Storage.AppDir = Path.Combine(app.Dir, "missing");
                Assert.False(Storage.FolderWritable());
                Assert.False(Storage.SaveStations(Storage.HistoryFile, new List<Station>(), "Radio Go history, newest first"));
                // AppDir is set back so the folder is writable again before the TempApp is
                // disposed.
                Storage.AppDir = app.Dir;
                Assert.True(Storage.FolderWritable());
            }
        }
    }
}
