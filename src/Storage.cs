using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RadioGo
{
    /// <summary>
    /// Where Radio Go keeps its files. It is portable: everything lives in the folder of
    /// RadioGo.exe.
    /// </summary>
    internal static class Storage
    {
        public static string AppDir = Path.GetDirectoryName(typeof(Storage).Assembly.Location);

        public static string CacheDir { get { return Path.Combine(AppDir, "cache"); } }
        public static string FavoritesFile { get { return Path.Combine(AppDir, "favorites.txt"); } }
        public static string HistoryFile { get { return Path.Combine(AppDir, "history.txt"); } }
        public static string DefaultRecordDir { get { return Path.Combine(AppDir, "Recordings"); } }

        /// <summary>The stations of a file written by SaveStations; a missing or unreadable file gives none.</summary>
        public static List<Station> LoadStations(string file)
        {
            try
            {
                if (File.Exists(file))
                    return File.ReadAllLines(file, Encoding.UTF8).Select(Station.FromLine).Where(s => s != null).ToList();
            }
            catch (Exception) { }
            return new List<Station>();
        }

        /// <summary>One Station.ToLine a line, under a '#' header line. False when it cannot be written.</summary>
        public static bool SaveStations(string file, List<Station> list, string header)
        {
            try
            {
                WriteAtomic(file, "# " + header + "\r\n" + string.Concat(list.Select(s => s.ToLine() + "\r\n")));
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Writes a temporary file first, then puts it in place, so a crash never leaves half a file.</summary>
        public static void WriteAtomic(string file, string text)
        {
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        public static bool FolderWritable()
        {
            try
            {
                string probe = Path.Combine(AppDir, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
