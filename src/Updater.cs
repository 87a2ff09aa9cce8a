using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace RadioGo
{
    /// <summary>Asks PriraRa's server for a newer Radio Go, and installs it.</summary>
    internal static class Updater
    {
        public sealed class Info
        {
            public string Version = "";
            public string Notes = "";
            public string Url = "";              // the installer
        }

        /// <summary>This build's version, as the build file sets it.</summary>
        public static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }
        public static string CurrentText { get { return Current.ToString(3); } }

        /// <summary>The newer version, or null when this one is the newest. Throws when the server cannot be asked.</summary>
        public static Info Check()
        {
            var a = Online.Get("/version");
            if (!a.Ok) throw new IOException(a.Message);
            Version v;
            if (!System.Version.TryParse(a.Text("version"), out v)) throw new IOException("The version answer could not be read.");
            if (v <= Current) return null;
            return new Info { Version = a.Text("version"), Notes = a.Text("notes").Trim(), Url = a.Text("url") };
        }

        /// <summary>Downloads the installer into the temporary folder and starts it.</summary>
        public static void DownloadAndInstall(Info info)
        {
            string name = Path.GetFileName(new Uri(info.Url).AbsolutePath);
            string file = Path.Combine(Path.GetTempPath(), name.Length > 0 ? name : "RadioGo-setup.exe");
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.UserAgent] = Program.UserAgent;
                web.DownloadFile(info.Url, file);
            }
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
    }
}
