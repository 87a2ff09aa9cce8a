/*
 * Starts the program as a single instance per install folder, using a named mutex built from a
 * hash of the lower-cased folder path. A second launch with a link writes it to
 * MainForm.OpenLinkFile for the running copy and exits quietly. Without a link it shows a message
 * instead. The first instance turns on TLS 1.2, creates MainForm, gives it any link and runs the
 * message loop, holding the mutex until the form closes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace RadioGo
{
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        [STAThread]
        static void Main(string[] args)
        {
            // Only the first argument is used, and only when it is a radiogo: link or a
            // prirara.org/radio-go/listen address, in any case.
            string link = (args.Length > 0 && (args[0].StartsWith("radiogo:", StringComparison.OrdinalIgnoreCase)
                        || args[0].IndexOf("prirara.org/radio-go/listen", StringComparison.OrdinalIgnoreCase) >= 0))
                        ? args[0] : null;

            bool created;
            using (Mutex one = new Mutex(true, "RadioGo-" + Storage.AppDir.ToLowerInvariant().GetHashCode(), out created))
            {
                if (!created)
                {
                    if (link != null)
                    {
                        // Called from PriraRa while Radio Go is already open.
                        try
                        {
                            // -1 lets any process, here the running copy, bring its window to the
                            // front after it reads the link.
                            AllowSetForegroundWindow(-1);
                            File.WriteAllText(MainForm.OpenLinkFile, link);
                        }
                        catch (Exception) { }
                        return;
                    }
                    MessageBox.Show("Radio Go is already open. Look for it in the taskbar (Alt+Tab).", "Radio Go",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                MainForm form = new MainForm();
                if (link != null) form.OpenWithLink(link);
                Application.Run(form);
            }
        }

        /// <summary>
        /// Sent by BASS as the HTTP user agent, with the version text from Updater.
        /// </summary>
        public static string UserAgent { get { return "RadioGo/" + Updater.CurrentText; } }
    }
}
