using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace RadioGo
{
    /// <summary>
    /// Everything Radio Go remembers between runs. It is kept as Name=value lines in settings.txt
    /// beside RadioGo.exe; a name that is missing or cannot be read keeps its default.
    /// </summary>
    internal sealed class Settings
    {
        // Sound
        public string Device = "";               // "" is the Windows default device
        public int Volume = 80;
        public bool Muted;
        public string Equalizer = "Normal";
        public int Balance;
        public bool AllowBoost;
        public bool Fade = true;
        public string RecordFolder = "";         // "" is Storage.DefaultRecordDir

        // Start and the last station
        public bool PlayLastOnStart;
        public bool CheckUpdates;
        public int LastTab;
        public string LastUrl = "", LastName = "", LastCountry = "";

        // Alarm
        public bool AlarmOn;
        public bool AlarmDaily = true;
        public int AlarmHour = 7, AlarmMinute;
        public string AlarmUrl = "", AlarmName = "", AlarmLastDay = "";

        // Services
        public string WeatherPlace = "";         // Weather.Place.ToLine()
        public string NewsSeen = "";
        public string SyncName = "", SyncPin = "";
        public bool SyncStopped;
        public string CatalogUrl = "";           // "" is Catalog.DefaultUrl
        public string ApiUrl = "";               // "" is the Online.Base built in

        public string RecordDir { get { return RecordFolder.Length > 0 ? RecordFolder : Storage.DefaultRecordDir; } }

        public static string FilePath { get { return Path.Combine(Storage.AppDir, "settings.txt"); } }

        public static Settings Load()
        {
            var s = new Settings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    int i = line.IndexOf('=');
                    var f = i > 0 ? typeof(Settings).GetField(line.Substring(0, i).Trim()) : null;
                    if (f == null) continue;
                    string v = line.Substring(i + 1);
                    int n;
                    bool b;
                    if (f.FieldType == typeof(string)) f.SetValue(s, v);
                    else if (f.FieldType == typeof(int) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) f.SetValue(s, n);
                    else if (f.FieldType == typeof(bool) && bool.TryParse(v, out b)) f.SetValue(s, b);
                }
            }
            catch (Exception) { }
            return s;
        }

        public void Save()
        {
            var text = new StringBuilder("# Radio Go settings\r\n");
            foreach (var f in typeof(Settings).GetFields())
                text.Append(f.Name).Append('=').Append(Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)).Append("\r\n");
            // A folder that cannot be written was already reported at start.
            try { Storage.WriteAtomic(FilePath, text.ToString()); }
            catch (Exception) { }
        }
    }
}
