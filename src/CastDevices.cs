/*
 * Discovers network audio receivers and plays a station on them. CastFinder.Find runs an mDNS
 * search for Cast devices and an SSDP search for UPnP media renderers on two background threads,
 * then merges the results and removes duplicates; the Mdns helpers build the query and parse the
 * answers. Each result is a CastDevice. The Chromecast subclass keeps one TLS connection, sends
 * hand-encoded CastMessage frames under a lock, and handles replies on a reader thread, which
 * updates the transport and session ids that Play and Stop rely on. Connect must come before any
 * Send, and Drop resets all connection state so the next command reconnects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace RadioGo
{
    /// <summary>Something that can play one station out of this computer.</summary>
    internal abstract class CastDevice
    {
        public string Name = "";
        public string Address = "";
        public int Volume = -1;        // 0-100 when the device reports it, otherwise -1

        /// <summary>What it announces about itself while playing.</summary>
        public event Action<string> Message;
        /// <summary>
        /// The null-conditional call means no subscribers is fine. Handlers run on whatever thread
        /// calls Say, which for Chromecast is its reader thread.
        /// </summary>
        protected void Say(string text) { Message?.Invoke(text); }

        /// <summary>
        /// Kind appears in ToString and is part of the key Find uses to collapse duplicates.
        /// </summary>
        public abstract string Kind { get; }
        public abstract void Play(Station s);
        public abstract void Stop();
        public abstract void SetVolume(int percent);

        /// <summary>
        /// The base version does nothing; subclasses that hold connections override it.
        /// </summary>
        public virtual void Close() { }
        public override string ToString() { return Name + " (" + Kind + ")"; }
    }

    /// <summary>Finds cast devices on the local network.</summary>
    /// <remarks>Chromecasts answer Google's mDNS service, UPnP/DLNA renderers answer SSDP.</remarks>
    internal static class CastFinder
    {
        /// <summary>Searches both protocols in parallel for about <paramref name="ms"/> ms.</summary>
        public static List<CastDevice> Find(int ms = 3500)
        {
            // Both search threads append to this list, so every access is taken under a lock on
            // it.
            List<CastDevice> found = new List<CastDevice>();
            Thread a = new Thread(() => { var r = FindCast(ms); lock (found) found.AddRange(r); }) { IsBackground = true };
            Thread b = new Thread(() => { var r = FindDlna(ms); lock (found) found.AddRange(r); }) { IsBackground = true };
            a.Start(); b.Start();
            // Each Join waits at most ms + 4000 ms, which is 7500 ms with the default, so a stuck
            // search cannot hold up the caller indefinitely. Being background threads, late
            // searchers do not keep the process alive.
            a.Join(ms + 4000); b.Join(ms + 4000);
            lock (found)
            {
                // A device that answers both as a DLNA renderer and as a Chromecast would show up
                // twice. The Cast entry is the richer one.
                var casts = new HashSet<string>(found.Where(d => d is Chromecast).Select(d => d.Address));
                return found.Where(d => d is Chromecast || !casts.Contains(d.Address))
                    .GroupBy(d => d.Kind + "|" + d.Address + "|" + d.Name).Select(g => g.First())
                    .OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }
        }

        // ----- Google Cast, over mDNS ------------------------------------------------------

        static List<CastDevice> FindCast(int ms)
        {
            List<CastDevice> found = new List<CastDevice>();
            HashSet<string> seen = new HashSet<string>();   // address and port: a group answers from its owner's address
            try
            {
                // Port 0 lets the system pick a free local port. Answers arrive on it by unicast
                // because the query asks for a unicast response.
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    byte[] query = Mdns.Query("_googlecast._tcp.local");
                    // The standard mDNS multicast group and port.
                    IPEndPoint mcast = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
                    udp.Send(query, query.Length, mcast);
                    DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
                    int retried = 0;
                    while (DateTime.UtcNow < end)
                    {
                        // Sends the query once more after half the window has passed in case the
                        // first was lost. With ms = 3500, the second query goes out about 1750 ms
                        // in.
                        if (retried == 0 && DateTime.UtcNow > end.AddMilliseconds(-ms / 2)) { udp.Send(query, query.Length, mcast); retried = 1; }
                        // The receive timeout follows the time left, never below 100 ms. When it
                        // expires, Receive throws a SocketException, which ends the loop.
                        udp.Client.ReceiveTimeout = Math.Max(100, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                        IPEndPoint from = null;
                        byte[] answer;
                        try { answer = udp.Receive(ref from); }
                        catch (SocketException) { break; }

                        Mdns.CastInfo info = Mdns.ReadCast(answer);
                        if (info == null) continue;
                        // An address from an A record is preferred; otherwise the address the
                        // packet came from is used.
                        IPAddress ip = info.Ip ?? from.Address;
                        // Keyed on address and port, so repeat answers from the same device are
                        // skipped.
                        if (!seen.Add(ip + ":" + info.Port)) continue;
                        // When the TXT record has no fn= entry, the device is named by its
                        // address.
                        found.Add(new Chromecast(ip, info.Port) { Name = info.Name.Length > 0 ? info.Name : ip.ToString() });
                    }
                }
            }
            catch (Exception) { }
            // If the socket fails, whatever was found before the failure is still returned.
            return found;
        }

        // ----- DLNA / UPnP, over SSDP ------------------------------------------------------

        static List<CastDevice> FindDlna(int ms)
        {
            List<CastDevice> found = new List<CastDevice>();
            HashSet<string> descriptions = new HashSet<string>();
            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                {
                    byte[] query = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:MediaRenderer:1\r\n\r\n");
                    IPEndPoint ssdp = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);
                    // Sent twice because a multicast datagram can be dropped. Repeated answers
                    // collapse in the descriptions set.
                    udp.Send(query, query.Length, ssdp);
                    udp.Send(query, query.Length, ssdp);
                    DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
                    while (DateTime.UtcNow < end)
                    {
                        udp.Client.ReceiveTimeout = Math.Max(100, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                        IPEndPoint from = null;
                        byte[] answer;
                        try { answer = udp.Receive(ref from); }
                        catch (SocketException) { break; }
                        // Only the LOCATION header is used. Multiline lets ^ match at the start of
                        // every header line, and the match ignores case.
                        Match m = Regex.Match(Encoding.ASCII.GetString(answer), @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                        if (m.Success) descriptions.Add(m.Groups[1].Value.Trim());
                    }
                }
            }
            catch (Exception) { }

            // Description URLs are resolved one after another, only once the listening window has
            // closed. A null result is skipped.
            foreach (string d in descriptions)
            {
                Dlna dev = Dlna.FromDescription(d);
                if (dev != null) found.Add(dev);
            }
            return found;
        }
    }

    /// <summary>Just enough mDNS to find Chromecasts and read their friendly names.</summary>
    /// <remarks>
    /// A Cast device advertises PTR(_googlecast._tcp) -> "NAME._googlecast._tcp.local",
    /// with a TXT record (fn=NAME), a SRV record (port) and an A record (address) alongside.
    /// We only need the friendly name and the address, so a small reader is enough.
    /// </remarks>
    internal static class Mdns
    {
        /// <summary>
        /// Port keeps 8009 when the answer carries no SRV record.
        /// </summary>
        public sealed class CastInfo { public IPAddress Ip; public string Name = ""; public int Port = 8009; }

        /// <summary>A query for PTR records of <paramref name="name"/>.</summary>
        public static byte[] Query(string name)
        {
            // A 12-byte header: id 0, flags 0, one question, and zero answer, authority and
            // additional counts.
            List<byte> b = new List<byte>(new byte[] { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 });
            // Each label is prefixed with its length. For example, "_googlecast._tcp.local"
            // becomes 11 "_googlecast" 4 "_tcp" 5 "local", followed by the terminating 0.
            foreach (string part in name.Split('.')) { b.Add((byte)part.Length); b.AddRange(Encoding.ASCII.GetBytes(part)); }
            b.Add(0);
            b.AddRange(new byte[] { 0, 12, 128, 1 });   // PTR, QU|IN  (unicast response requested)
            return b.ToArray();
        }

        /// <summary>
        /// Reads a DNS name that may use compression pointers. It leaves p just past the name in
        /// the record where the name started, not in the data a pointer led to.
        /// </summary>
        static string ReadName(byte[] d, ref int p)
        {
            List<string> parts = new List<string>();
            // jumps caps pointer following at 20 so a pointer loop cannot spin forever. back holds
            // the position to resume at after the first pointer.
            int jumps = 0, back = -1;
            while (p < d.Length)
            {
                int len = d[p];
                if (len == 0) { p++; break; }
                if ((len & 0xC0) == 0xC0)
                {
                    if (p + 1 >= d.Length) break;
                    if (++jumps > 20) break;
                    // The offset comes from the low 6 bits of the first byte plus the second byte.
                    // For example, C0 0C gives 12, the first byte after the header.
                    int to = ((len & 0x3F) << 8) | d[p + 1];
                    // Only the first pointer sets back, because later pointers lie inside data
                    // that was jumped to.
                    if (back < 0) back = p + 2;
                    p = to;
                    continue;
                }
                p++;
                // A label that runs past the packet ends reading, and the parts read so far are
                // returned.
                if (p + len > d.Length) break;
                parts.Add(Encoding.UTF8.GetString(d, p, len));
                p += len;
            }
            if (back >= 0) p = back;
            return string.Join(".", parts);
        }

        /// <summary>Pulls the friendly name, port and address out of a Cast announcement.</summary>
        public static CastInfo ReadCast(byte[] d)
        {
            try
            {
                // Requires at least a full header and the response bit set in the flags.
                if (d.Length < 12 || (d[2] & 0x80) == 0) return null;
                // The four section counts are big-endian 16-bit values.
                int qd = (d[4] << 8) | d[5], an = (d[6] << 8) | d[7], ns = (d[8] << 8) | d[9], ar = (d[10] << 8) | d[11];
                int p = 12;
                // Each question is a name followed by 4 bytes of type and class, which are
                // skipped.
                for (int i = 0; i < qd; i++) { ReadName(d, ref p); p += 4; }
                CastInfo info = new CastInfo();
                bool isCast = false;
                // Answer, authority and additional records are read alike, since Cast details can
                // turn up in any of them.
                for (int i = 0; i < an + ns + ar && p < d.Length; i++)
                {
                    string owner = ReadName(d, ref p);
                    // After the owner name come type (2 bytes), class (2), TTL (4) and data length
                    // (2). That puts the length at p + 8 and the data at p + 10.
                    int type = (d[p] << 8) | d[p + 1];
                    int len = (d[p + 8] << 8) | d[p + 9];
                    int data = p + 10;
                    // Any record whose name mentions _googlecast marks the packet as a Cast
                    // answer.
                    if (owner.IndexOf("_googlecast", StringComparison.OrdinalIgnoreCase) >= 0) isCast = true;
                    if (type == 16)                       // TXT
                    {
                        // TXT data is a run of length-prefixed strings. For example, 06 'f' 'n'
                        // '=' 'D' 'e' 'n' sets Name to "Den". Math.Min keeps the last string
                        // inside the record.
                        for (int t = data; t < data + len; )
                        {
                            int l = d[t];
                            string kv = Encoding.UTF8.GetString(d, t + 1, Math.Min(l, data + len - t - 1));
                            if (kv.StartsWith("fn=")) info.Name = kv.Substring(3);
                            t += l + 1;
                        }
                    }
                    else if (type == 33 && len >= 6)      // SRV
                    {
                        // SRV data is priority, weight and then port, 2 bytes each, so the port
                        // starts at offset 4.
                        info.Port = (d[data + 4] << 8) | d[data + 5];
                    }
                    else if (type == 1 && len == 4)       // A
                    {
                        info.Ip = new IPAddress(new byte[] { d[data], d[data + 1], d[data + 2], d[data + 3] });
                    }
                    // Moves to the next record by the data length whatever the type, so unknown
                    // records are skipped.
                    p = data + len;
                }
                // Returns null for answers with no Cast name. A truncated packet throws an index
                // error, which the catch turns into null.
                return isCast ? info : null;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Plays streams on a Chromecast.</summary>
    /// <remarks>
    /// Cast v2 is simple: a length-prefixed CastMessage (protobuf) over TLS on port 8009, where the
    /// device runs a default receiver. To play, connect, launch the default media receiver,
    /// then LOAD the stream as a LIVE audio item.
    ///
    /// The protobuf envelope has only four string fields plus a binary payload, so it is encoded and
    /// decoded by hand here rather than dragging in a protobuf library. The heartbeat is answered
    /// from the read loop; everything else is checked for errors.
    /// </remarks>
    internal sealed class Chromecast : CastDevice
    {
        const string AppId = "CC1AD845";              // Default Media Receiver
        const string NsConnection = "urn:x-cast:com.google.cast.tp.connection";
        const string NsHeartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
        const string NsReceiver = "urn:x-cast:com.google.cast.receiver";
        const string NsMedia = "urn:x-cast:com.google.cast.media";
        /// <summary>
        /// Source and destination ids. Platform messages go to Them; media messages go to the
        /// transportId of the launched app.
        /// </summary>
        const string Me = "sender-radiogo", Them = "receiver-0";

        /// <summary>
        /// One serializer, shared by every instance.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly IPAddress ip;
        readonly int port;
        /// <summary>
        /// Serializes frame writes and Drop, so frames from the ping timer, the reader thread and
        /// callers never interleave on the stream.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// The reader sets this when a RECEIVER_STATUS lists the app with a transport id. Play
        /// waits on it after sending LAUNCH.
        /// </summary>
        readonly AutoResetEvent appReady = new AutoResetEvent(false);
        TcpClient tcp;
        SslStream ssl;
        Timer ping;
        string transportId, sessionId;
        /// <summary>
        /// Incremented atomically before each use, so the first request sent carries id 2.
        /// </summary>
        int requestId = 1;

        public override string Kind { get { return "Chromecast"; } }

        public Chromecast(IPAddress ip, int port) { this.ip = ip; this.port = port; Address = ip.ToString(); }

        // ----- connection ------------------------------------------------------------------

        void Connect()
        {
            // Already connected: nothing to do. After Drop, ssl is null again, so the next call
            // reconnects.
            if (ssl != null) return;
            tcp = new TcpClient();
            var c = tcp.BeginConnect(ip, port, null, null);
            // Gives up after 5 seconds and leaves tcp null, so a later call starts over.
            if (!c.AsyncWaitHandle.WaitOne(5000)) { tcp.Close(); tcp = null; throw new IOException(Name + " does not answer."); }
            try
            {
                tcp.EndConnect(c);
                // Cast devices use a self-signed certificate, so certificate enforcement is off.
                SslStream s = new SslStream(tcp.GetStream(), false, (a, b, ch, e) => true);
                s.AuthenticateAsClient(ip.ToString());
                ssl = s;                                  // set only once connected, so a failure is tried again
            }
            catch (Exception) { tcp.Close(); tcp = null; throw; }
            // The reader thread starts only once TLS is up. The device's replies to the CONNECT
            // below are then handled by Handle.
            new Thread(ReadLoop) { IsBackground = true, Name = "Cast reader" }.Start();
            Send(NsConnection, Them, "{\"type\":\"CONNECT\"}");
            // A heartbeat every 5 s after an initial 5 s delay. A failed send is ignored, because
            // a lost connection ends the reader, whose Drop disposes this timer.
            ping = new Timer(_ => { try { Send(NsHeartbeat, Them, "{\"type\":\"PING\"}"); } catch (Exception) { } }, null, 5000, 5000);
        }

        void Send(string ns, string to, string json)
        {
            // Encoded outside the lock. Inside it, the length prefix and the body are written
            // together as one frame.
            byte[] m = Encode(Me, to, ns, json);
            lock (gate)
            {
                if (ssl == null) throw new IOException("Not connected.");
                // A 4-byte big-endian length prefix. For example, 300 bytes gives 00 00 01 2C.
                byte[] len = { (byte)(m.Length >> 24), (byte)(m.Length >> 16), (byte)(m.Length >> 8), (byte)m.Length };
                ssl.Write(len);
                ssl.Write(m);
                ssl.Flush();
            }
        }

        // ----- CastMessage (protobuf) fields -----------------------------------------------
        //   1 protocol_version  2 source_id   3 destination_id   4 namespace
        //   5 payload_type      6 payload_utf8  7 payload_binary
        // 1 and 5 are always 0, so only the strings and utf8 payload are written or read.

        public static byte[] Encode(string source, string dest, string ns, string payload)
        {
            // 0x08 is the key for field 1 with varint wire type 0.
            List<byte> b = new List<byte> { 0x08, 0x00 };                 // protocol_version = 0
            void Str(int field, string s)
            {
                byte[] v = Encoding.UTF8.GetBytes(s);
                // The key is (field << 3) | 2 for a length-delimited value; for example, field 6
                // gives 0x32.
                b.Add((byte)((field << 3) | 2));
                uint n = (uint)v.Length;
                // The length is written as a varint, 7 bits at a time with the high bit marking
                // that more follow. For example, 300 becomes AC 02.
                do { byte c = (byte)(n & 0x7F); n >>= 7; if (n != 0) c |= 0x80; b.Add(c); } while (n != 0);
                b.AddRange(v);
            }
            Str(2, source);
            Str(3, dest);
            Str(4, ns);
            // 0x28 is the key for field 5 as a varint, with value 0.
            b.Add(0x28); b.Add(0x00);                                     // payload_type = STRING
            Str(6, payload);
            return b.ToArray();
        }

        /// <summary>Returns source, destination, namespace and the utf8 payload; unknown fields are skipped.</summary>
        public static string[] Decode(byte[] d)
        {
            // Slots for fields 2, 3, 4 and 6. A field that is absent stays null.
            string[] r = new string[4];
            int p = 0;
            while (p < d.Length)
            {
                byte key = d[p++];
                int field = key >> 3, wire = key & 7;
                // Varint values are skipped byte by byte until one has its high bit clear.
                if (wire == 0) { while (p < d.Length && (d[p++] & 0x80) != 0) { } continue; }
                // Any other wire type stops parsing, and the fields read so far are returned.
                if (wire != 2) break;                                     // nothing else is used here
                int len = 0, shift = 0;
                // Reads the length varint, adding 7 bits per byte.
                while (p < d.Length) { int c = d[p++]; len |= (c & 0x7F) << shift; shift += 7; if ((c & 0x80) == 0) break; }
                // A length running past the buffer stops parsing rather than throwing.
                if (p + len > d.Length) break;
                string s = Encoding.UTF8.GetString(d, p, len);
                p += len;
                if (field == 2) r[0] = s;
                else if (field == 3) r[1] = s;
                else if (field == 4) r[2] = s;
                else if (field == 6) r[3] = s;
            }
            return r;
        }

        // ----- receiving -------------------------------------------------------------------

        void ReadLoop()
        {
            try
            {
                byte[] len4 = new byte[4];
                while (true)
                {
                    // Takes a local copy of ssl because Drop may set the field to null at any
                    // moment.
                    SslStream s = ssl;
                    if (s == null) return;
                    ReadAll(s, len4, 4);
                    int n = (len4[0] << 24) | (len4[1] << 16) | (len4[2] << 8) | len4[3];
                    // A length of zero or less, or above 1 MiB, ends the loop, and the connection
                    // is dropped.
                    if (n <= 0 || n > 1024 * 1024) return;
                    byte[] m = new byte[n];
                    ReadAll(s, m, n);
                    Handle(Decode(m));
                }
            }
            catch (Exception) { }
            finally { Drop(); }
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for. A return of 0 means the peer
        /// closed, which is raised as an IOException.
        /// </summary>
        static void ReadAll(Stream s, byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) throw new IOException("closed");
                got += r;
            }
        }

        void Handle(string[] m)
        {
            // Runs on the reader thread. A payload that is not a JSON object is ignored.
            string ns = m[2] ?? "";
            Dictionary<string, object> o;
            try { o = Json.DeserializeObject(m[3] ?? "{}") as Dictionary<string, object>; }
            catch (Exception) { return; }
            if (o == null) return;
            string type = o.TryGetValue("type", out object t) ? t as string : "";

            if (ns == NsHeartbeat && type == "PING")                     // the device checks we are alive
            {
                // The PONG goes back to the id that sent the PING, falling back to Them.
                try { Send(NsHeartbeat, m[0] ?? Them, "{\"type\":\"PONG\"}"); } catch (Exception) { }
                return;
            }
            if (ns == NsReceiver && type == "RECEIVER_STATUS")           // the volume level is 0-1
            {
                string transport = null, session = null;

                // Volume, if the device admits to one. A group owner often does not.
                if (o.TryGetValue("status", out object st) && st is Dictionary<string, object> status &&
                    status.TryGetValue("volume", out object vol) && vol is Dictionary<string, object> vv &&
                    vv.TryGetValue("level", out object lv))
                {
                    // For example, a level of 0.35 becomes 35.
                    try { Volume = (int)Math.Round(Convert.ToDouble(lv, CultureInfo.InvariantCulture) * 100); } catch (Exception) { }
                }

                if (o.TryGetValue("status", out object stv) && stv is Dictionary<string, object> status2 &&
                    status2.TryGetValue("applications", out object apps) && apps is object[] list)
                {
                    // If several listed apps match, the last one's ids are kept.
                    foreach (var a in list.OfType<Dictionary<string, object>>())
                    {
                        if (a.TryGetValue("appId", out object id) && (id as string) == AppId)
                        {
                            transport = a.TryGetValue("transportId", out object tid) ? tid as string : null;
                            session = a.TryGetValue("sessionId", out object sid) ? sid as string : null;
                        }
                    }
                }
                // A status that does not list the app clears both ids, so the next Play launches
                // it again.
                transportId = transport;
                sessionId = session;
                // Only a status that carries a transport id releases the wait in Play.
                if (transport != null) appReady.Set();
                return;
            }
            if (ns == NsReceiver && type == "LAUNCH_ERROR")
            {
                Say(Name + " could not start playing: " + (o.TryGetValue("reason", out object r) ? r : "unknown reason") + ".");
                return;
            }
            if (ns == NsMedia && (type == "LOAD_FAILED" || type == "INVALID_REQUEST"))
            {
                Say(Name + " could not play this station. Try another one.");
                return;
            }
            if (ns == NsMedia && type == "MEDIA_STATUS" && o.TryGetValue("status", out object ms) &&
                ms is object[] items)
            {
                foreach (var it in items.OfType<Dictionary<string, object>>())
                {
                    if (it.TryGetValue("idleReason", out object why) && (why as string) == "ERROR")
                        Say(Name + " could not play this station. Try another one.");
                }
            }
            if (ns == NsConnection && type == "CLOSE")                   // group owners drop us when the app ends
            {
                // A CLOSE from the app's transport clears transportId, so the next Play launches
                // again.
                if ((m[0] ?? "") == transportId) transportId = null;
            }
        }

        // ----- commands --------------------------------------------------------------------

        public override void Play(Station s)
        {
            // Throws if the device cannot be reached; no LAUNCH is sent in that case.
            Connect();
            if (transportId == null)
            {
                // Reset before LAUNCH so a signal left over from an earlier status is not taken as
                // this launch.
                appReady.Reset();
                Send(NsReceiver, Them, "{\"type\":\"LAUNCH\",\"appId\":\"" + AppId + "\",\"requestId\":" + Interlocked.Increment(ref requestId) + "}");
                // Waits up to 15 seconds. transportId is checked again because a later status may
                // have cleared it.
                if (!appReady.WaitOne(15000) || transportId == null)
                    throw new IOException(Name + " did not start the player.");
            }
            // Opens a virtual connection to the app's transport, which must happen before it
            // accepts LOAD.
            Send(NsConnection, transportId, "{\"type\":\"CONNECT\"}");
            var media = new Dictionary<string, object>
            {
                ["type"] = "LOAD",
                ["requestId"] = Interlocked.Increment(ref requestId),
                ["autoplay"] = true,
                ["media"] = new Dictionary<string, object>
                {
                    ["contentId"] = s.Url,
                    ["contentUrl"] = s.Url,
                    ["streamType"] = "LIVE",
                    ["contentType"] = ContentType(s.Url),
                    ["metadata"] = new Dictionary<string, object>
                    {
                        ["metadataType"] = 0,                 // generic
                        ["title"] = s.Name,
                        ["subtitle"] = s.Country
                    }
                }
            };
            Send(NsMedia, transportId, Json.Serialize(media));
        }

        public static string ContentType(string url)
        {
            string u = url.ToLowerInvariant();
            if (u.Contains(".m3u8")) return "application/x-mpegURL";
            if (u.Contains("aac")) return "audio/aac";
            if (u.Contains(".ogg")) return "audio/ogg";
            return "audio/mpeg";
        }

        /// <summary>Stops the receiver app; the connection is kept for the next station.</summary>
        public override void Stop()
        {
            // Nothing is sent when not connected or when no session is known.
            if (ssl == null || sessionId == null) return;
            Send(NsReceiver, Them, "{\"type\":\"STOP\",\"sessionId\":\"" + sessionId + "\",\"requestId\":" + Interlocked.Increment(ref requestId) + "}");
            // Clearing transportId makes the next Play launch the app again. sessionId is left for
            // the next RECEIVER_STATUS to update.
            transportId = null;
        }

        public override void SetVolume(int percent)
        {
            Connect();
            // Clamped to 0-100 and scaled to 0-1, so 150 gives 1.00 and -5 gives 0.00. The
            // invariant culture keeps a dot as the decimal separator.
            double level = Math.Max(0, Math.Min(100, percent)) / 100.0;
            Send(NsReceiver, Them, "{\"type\":\"SET_VOLUME\",\"volume\":{\"level\":" + level.ToString("0.00", CultureInfo.InvariantCulture) + "},\"requestId\":" + Interlocked.Increment(ref requestId) + "}");
        }

        void Drop()
        {
            // Taken under gate so the stream is not torn down in the middle of a frame write.
            // Every field is null-checked, so calling Drop twice is harmless.
            lock (gate)
            {
                ping?.Dispose();
                ping = null;
                try { ssl?.Dispose(); } catch (Exception) { }
                try { tcp?.Close(); } catch (Exception) { }
                ssl = null;
                tcp = null;
                transportId = null;
            }
        }

        public override void Close()
        {
            // The CLOSE is sent on a best-effort basis. Drop then closes the socket, which makes
            // the reader's Read fail; the reader's own Drop then finds nothing left to do.
            try { if (ssl != null) Send(NsConnection, Them, "{\"type\":\"CLOSE\"}"); } catch (Exception) { }
            Drop();
        }
    }
}
