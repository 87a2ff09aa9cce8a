/*
 * Shared scaffolding for the tests. TempApp points Storage.AppDir at a new temporary folder and
 * restores it afterwards. StubServer runs the Python stub server on a free port as a class
 * fixture. Canned answers every request with one fixed JSON body and status. Ui.Until pumps this
 * thread's window messages while a test waits for something asynchronous. Because Storage.AppDir
 * and Catalog are static, the assembly attribute turns off parallel test runs, so each test sees
 * only its own folder and settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using RadioGo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RadioGo.Tests
{
    /// <summary>Points Storage.AppDir at a new empty folder for one test.</summary>
    sealed class TempApp : IDisposable
    {
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor body replaces
        /// Storage.AppDir.
        /// </summary>
        readonly string old = Storage.AppDir;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "radiogo-test-" + Guid.NewGuid().ToString("N"));
        public TempApp() { Directory.CreateDirectory(Dir); Storage.AppDir = Dir; }
        /// <summary>
        /// The old folder is restored first; an IOException while deleting, for example from a file
        /// still open, is ignored and leaves the folder behind.
        /// </summary>
        public void Dispose() { Storage.AppDir = old; try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }

    /// <summary>stubs/server.py on a free local port, for the tests of one class.</summary>
    public sealed class StubServer : IDisposable
    {
        readonly Process process;
        public readonly string Url;

        public StubServer()
        {
            int port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // Quotes around the script and state paths keep them whole when they contain spaces;
            // the server keeps its state under the system temp folder.
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Repo("stubs/server.py") + "\" --port " + port + " --state \"" + Path.GetTempPath() + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Standard output is read asynchronously and thrown away, so the server does not stall
            // on a full output pipe.
            process.OutputDataReceived += (o, e) => { };
            process.BeginOutputReadLine();
            // Polls up to 100 times, 100 ms apart, about 10 seconds in all, until the port accepts
            // a connection.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("stubs/server.py did not start");
        }

        public string Api { get { return Url + "/api/radio-go"; } }

        /// <summary>
        /// Kill throws InvalidOperationException if the process has already exited; that case is
        /// ignored.
        /// </summary>
        public void Dispose() { try { process.Kill(); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Port 0 makes the system pick a free port; the listener is stopped at once and only the
        /// number is returned.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static string Repo(string path)
        {
            // Walks up from the folder of the test binaries until a folder holds the given
            // relative path, so the tests find repository files wherever they are built.
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, path))) return Path.Combine(d.FullName, path);
            throw new FileNotFoundException(path);
        }
    }

    /// <summary>A local server that gives one fixed answer to every request.</summary>
    sealed class Canned : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly string Url;

        public Canned(int status, string json)
        {
            // HttpListener prefixes must end with "/", which the URL already has.
            Url = "http://127.0.0.1:" + StubServer.FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = listener.GetContext();
                        var b = System.Text.Encoding.UTF8.GetBytes(json);
                        c.Response.StatusCode = status;
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends the loop of the serving thread
        /// through its catch.
        /// </summary>
        public void Dispose() { listener.Close(); }
    }

    static class Ui
    {
        /// <summary>Runs the window messages of this thread until done() or the timeout.</summary>
        public static bool Until(Func<bool> done, int ms = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!done())
            {
                if (DateTime.UtcNow > end) return false;
                // DoEvents runs the BeginInvoke callbacks and timers queued for this thread, which
                // is how asynchronous results reach the form while a test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
