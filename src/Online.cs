/*
 * Talks to the web service and turns station links into stations and back. Get and Post both go
 * through Call, which sends the request and hands any response to Read; Read fills an Answer with
 * the HTTP status and the JSON object that came back. Call never throws: with no response at all,
 * Status stays 0. ShareLink writes the n, u and c values into a link, and FromLink reads them back
 * with checks. RegisterLinks writes per-user registry keys so that radiogo: links start this
 * program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace RadioGo
{
    /// <summary>One short step to prirara.org. Every call is wrapped so that no internet connection just
    /// stops there and the radio keeps working.</summary>
    internal static class Online
    {
        /// <summary>
        /// Get and Post put path directly after Base with no separator, so path must begin with
        /// "/": Get("/x") asks for Base + "/x".
        /// </summary>
        public static string Base = "https://prirara.org/api/radio-go";
        public const string DonatePage = "https://prirara.org/donate";
        public sealed class Answer
        {
            /// <summary>
            /// Stays 0 when no HTTP response arrived; Message uses that to choose the connection
            /// text.
            /// </summary>
            public int Status;
            public Dictionary<string, object> Json = new Dictionary<string, object>();
            public bool Ok { get { return Status >= 200 && Status < 300; } }
            public string Message
            {
                get
                {
                    object v;
                    // A non-empty "message" text from the server comes first; otherwise the status
                    // picks the text, e.g. Status 503 gives "...did not answer properly (503)...".
                    if (Json.TryGetValue("message", out v) && v as string != null && ((string)v).Length > 0) return (string)v;
                    return Status == 0
                        ? "Could not reach prirara.org. Check your internet and try again."
                        : "prirara.org did not answer properly (" + Status + "). Please try again later.";
                }
            }
            public string Error
            {
                // Gives "" when the key is missing or its value is not text.
                get { object v; return Json.TryGetValue("error", out v) ? (v as string ?? "") : ""; }
            }
            public string Text(string key) { object v; return Json.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
            public int Int(string key) { object v; return Json.TryGetValue(key, out v) && v != null ? Convert.ToInt32(v) : 0; }
            /// <summary>A list of values, each as text.</summary>
            public List<string> Lines(string key)
            {
                object v;
                // A JSON array arrives as an enumerable; any other value, or a missing key, makes
                // seq null.
                var seq = Json.TryGetValue(key, out v) ? v as System.Collections.IEnumerable : null;
                var list = new List<string>();
                // A string is itself enumerable over its characters, so it is turned away here
                // instead of being split into one-letter lines.
                if (seq == null || v is string) return list;
                foreach (var x in seq) list.Add(Convert.ToString(x));
                return list;
            }
        }

        public static Answer Get(string path) { return Call("GET", path, null); }
        public static Answer Post(string path, Dictionary<string, object> body) { return Call("POST", path, body); }
        private static Answer Call(string method, string path, Dictionary<string, object> body)
        {
            var a = new Answer();
            try
            {
                var r = (HttpWebRequest)WebRequest.Create(Base + path);
                r.Method = method;
                r.Accept = "application/json";
                r.UserAgent = Program.UserAgent;
                // Both limits are in milliseconds, 20 seconds each: Timeout covers getting the
                // response, ReadWriteTimeout covers reading and writing the streams.
                r.Timeout = 20000;
                r.ReadWriteTimeout = 20000;
                if (body != null)
                {
                    // ContentLength is set from the UTF-8 byte count, before the request stream is
                    // opened.
                    var bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                    r.ContentType = "application/json";
                    r.ContentLength = bytes.Length;
                    using (var s = r.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
                }
                // GetResponse throws a WebException for non-2xx statuses, which the catch below
                // handles.
                using (var resp = (HttpWebResponse)r.GetResponse()) Read(resp, a);
            }
            catch (WebException ex)
            {
                // Error answers still carry a small piece of JSON with the reason.
                var resp = ex.Response as HttpWebResponse;
                // For a status such as 404 the response is still read, so Status and the server's
                // message are kept.
                if (resp != null) using (resp) Read(resp, a);
            }
            catch (Exception) { a.Status = 0; }
            // Callers check Ok or Status instead of catching exceptions.
            return a;
        }
        private static void Read(HttpWebResponse resp, Answer a)
        {
            // Status is set before the body is read, so a body that cannot be read or parsed still
            // leaves the real status.
            a.Status = (int)resp.StatusCode;
            try
            {
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var text = sr.ReadToEnd();
                    // Only a JSON object is parsed; any other body leaves Json as the empty
                    // dictionary, and ?? keeps it non-null.
                    if (text.TrimStart().StartsWith("{"))
                        a.Json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? a.Json;
                }
            }
            catch (Exception) { }
        }

        /// <summary>Names this client and its version.</summary>
        public static string AppName { get { return "Windows " + Updater.CurrentText; } }

        // ------ Sharing a station by a link -------

        /// <summary>A link that opens Radio Go with this station, readable to anybody who shares it.</summary>
        public static string ShareLink(Station s)
        {
            // Each value is escaped, so an "&" or "=" in a name cannot split the parameters.
            // Country is left out when empty, and must not be null.
            var b = new StringBuilder("https://prirara.org/radio-go/listen?n=");
            b.Append(Uri.EscapeDataString(s.Name)).Append("&u=").Append(Uri.EscapeDataString(s.Url));
            if (s.Country.Length > 0) b.Append("&c=").Append(Uri.EscapeDataString(s.Country));
            return b.ToString();
        }
        /// <summary>A ready message to send, on WhatsApp or by e-mail.</summary>
        public static string ShareText(Station s) { return "Listen to " + s.Name + " on Radio Go: " + ShareLink(s); }

        /// <summary>A radiogo: link, or an address that leads to the Radio Go page, that names a station.
        /// Everything after the question mark is looked up by name, so the order does not matter.</summary>
        public static Station FromLink(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;
            // Quotes are trimmed because the registry command passes the link as "%1" in quotes.
            link = link.Trim().Trim('"');
            var q = link.IndexOf('?');
            if (q < 0) return null;
            var head = link.Substring(0, q).ToLowerInvariant();
            // head is lowercased, so "RadioGo:" matches as well; the page address may appear after
            // any scheme.
            if (!head.StartsWith("radiogo:") && !head.Contains("prirara.org/radio-go/listen")) return null;
            var p = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in link.Substring(q + 1).Split('&'))
            {
                var i = part.IndexOf('=');
                // Skips parts with no "=" or an empty name.
                if (i <= 0) continue;
                // "+" becomes a space first, as in form encoding; a part that fails to unescape is
                // dropped, and a repeated name keeps its last value.
                try { p[part.Substring(0, i)] = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' ')); }
                catch (Exception) { }
            }
            string u;
            if (!p.TryGetValue("u", out u)) return null;
            u = u.Trim();
            if ((!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                || u.Contains(" ")) return null;
            string n, c;
            p.TryGetValue("n", out n); p.TryGetValue("c", out c);
            n = Clip(n, 120);
            // An empty name falls back to the URL itself.
            return new Station { Name = n.Length > 0 ? n : u, Url = u, Country = Clip(c, 60) };
        }
        private static string Clip(string s, int max)
        {
            // Null becomes "", "|" becomes "/" and line breaks become spaces, so "a|b\nc" becomes
            // "a/b c" before the length cut.
            s = (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
            return s.Length <= max ? s : s.Substring(0, max);
        }

        /// <summary>Lets radiogo: links open this program, for the current Windows user only.</summary>
        public static void RegisterLinks()
        {
            try
            {
                // Writes nothing unless the starting program's assembly is named RadioGo.
                if (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name != "RadioGo") return;
                var exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
                var command = "\"" + exe + "\" \"%1\"";
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\radiogo\shell\open\command"))
                {
                    // When the command already points at this exe, the method returns here and the
                    // remaining keys are not written again.
                    if (key == null || key.GetValue("") as string == command) return;
                    key.SetValue("", command);
                }
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\radiogo"))
                {
                    key.SetValue("", "URL:Radio Go");
                    // An empty "URL Protocol" value is what marks the key as a URL scheme for
                    // Windows.
                    key.SetValue("URL Protocol", "");
                }
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\radiogo\DefaultIcon"))
                    key.SetValue("", "\"" + exe + "\",0");
            }
            catch (Exception) { }
        }
    }
}
