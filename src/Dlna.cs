/*
 * Represents a DLNA media renderer that is built from its XML device description and controlled
 * through SOAP calls over HTTP. FromDescription downloads the description, and FromXml picks the
 * rendering device and resolves the control URLs of its AVTransport and RenderingControl services.
 * Play, Stop and SetVolume each wrap an action in the Soap envelope and send it through Call. Call
 * turns an HTTP error reply into an IOException carrying the device's error text. FromXml returns
 * null rather than a device when no AVTransport control URL is found.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RadioGo
{
    /// <summary>
    /// A TV, speaker, sound bar or home theatre that speaks DLNA. Described by a web page of
    /// its own, then driven entirely by Web calls.
    /// </summary>
    sealed class Dlna : CastDevice
    {
        public string AvTransportUrl = "";            // play, stop
        /// <summary>
        /// Default service type, replaced by the exact type the device lists, so the version the
        /// device declares is the one named in every call.
        /// </summary>
        public string AvTransportType = "urn:schemas-upnp-org:service:AVTransport:1";
        public string RenderingUrl = "";              // volume
        public string RenderingType = "urn:schemas-upnp-org:service:RenderingControl:1";

        public override string Kind { get { return "DLNA"; } }

        public static Dlna FromDescription(string location)
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(location);
                // Timeout is in milliseconds, and a slow device, a bad address or unreadable XML
                // all end in null rather than an exception.
                req.Timeout = 4000;
                string xml;
                using (var response = req.GetResponse())
                using (var r = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) xml = r.ReadToEnd();
                return FromXml(xml, location);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Reads the device's own description and finds the URLs it is controlled at.</summary>
        public static Dlna FromXml(string xml, string location)
        {
            var doc = XDocument.Parse(xml);
            // Elements are looked up in the root's own namespace, so the description is read
            // whichever default namespace it declares.
            var ns = doc.Root.Name.Namespace;

            string baseUrl = doc.Root.Element(ns + "URLBase")?.Value?.Trim();
            Uri root = new Uri(string.IsNullOrEmpty(baseUrl) ? location : baseUrl);

            // A sound bar hides a subwoofer under it as a device of its own, so prefer one
            // that renders media.
            XElement device = doc.Descendants(ns + "device")
                .FirstOrDefault(x => ((x.Element(ns + "deviceType")?.Value) ?? "").Contains("MediaRenderer"))
              ?? doc.Descendants(ns + "device").FirstOrDefault();
            if (device == null) return null;

            var dl = new Dlna { Name = device.Element(ns + "friendlyName")?.Value?.Trim() ?? "", Address = root.Host };
            // Services come from the chosen device's own list, not from devices inside it.
            foreach (var service in device.Elements(ns + "serviceList").Elements(ns + "service"))
            {
                string type = service.Element(ns + "serviceType")?.Value?.Trim() ?? "";
                string ctrl = service.Element(ns + "controlURL")?.Value?.Trim() ?? "";
                if (ctrl.Length == 0) continue;
                string url = new Uri(root, ctrl).ToString();
                // If the device lists a service type twice, the last entry wins.
                if (type.Contains(":AVTransport:")) { dl.AvTransportUrl = url; dl.AvTransportType = type; }
                else if (type.Contains(":RenderingControl:")) { dl.RenderingUrl = url; dl.RenderingType = type; }
            }
            if (dl.AvTransportUrl.Length == 0) return null;   // no transport means it cannot play anything
            if (dl.Name.Length == 0) dl.Name = root.Host;
            return dl;
        }

        // ----- Speaking the TV's language -----

        /// <summary>The envelope every call is wrapped in.</summary>
        public static string Soap(string type, string action, string args)
        {
            // The type and action are inserted as written and args as raw XML, so any text inside
            // args must already be escaped.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                "<s:Body><u:" + action + " xmlns:u=\"" + type + "\">" + args +
                "</u:" + action + "></s:Body></s:Envelope>";
        }

        private void Call(string url, string type, string action, string args)
        {
            byte[] body = Encoding.UTF8.GetBytes(Soap(type, action, args));
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 8000;
            req.ContentType = "text/xml; charset=\"utf-8\"";
            // The header joins the service type and action inside quotes, for example
            // "urn:schemas-upnp-org:service:AVTransport:1#Play".
            req.Headers["SOAPACTION"] = "\"" + type + "#" + action + "\"";
            req.ContentLength = body.Length;
            // The body is sent before the try, so a failed connection or write throws its
            // WebException unchanged; only a reply with an HTTP error status becomes an
            // IOException.
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            try
            {
                using (req.GetResponse()) { }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse h)
            {
                string text;
                using (var r = new StreamReader(h.GetResponseStream())) text = r.ReadToEnd();
                // The device's errorDescription is shown when present, otherwise the HTTP status
                // text.
                var fault = Regex.Match(text, "<errorDescription>(.*?)</errorDescription>");
                throw new IOException(Name + " refused: " + (fault.Success ? fault.Groups[1].Value : h.StatusDescription));
            }
        }

        public override void Play(Station s)
        {
            string type = Chromecast.ContentType(s.Url);
            // The TV decides what to do with a stream from its own metadata. Without a title,
            // some of them refuse a live stream outright.
            string meta = "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" " +
                "xmlns:dc=\"http://purl.org/dc/elements/1.1/\" " +
                "xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">" +
                "<item id=\"0\" parentID=\"-1\" restricted=\"1\">" +
                "<dc:title>" + SecurityElement.Escape(s.Name) + "</dc:title>" +
                "<upnp:class>object.item.audioItem.audioBroadcast</upnp:class>" +
                "<res protocolInfo=\"http-get:*:" + type + ":*\">" + SecurityElement.Escape(s.Url) + "</res>" +
                "</item></DIDL-Lite>";
            // Any failure of this Stop is ignored, so a device that refuses to stop while idle can
            // still be given the new stream.
            try { Call(AvTransportUrl, AvTransportType, "Stop", "<InstanceID>0</InstanceID>"); }
            catch (Exception) { }
            // The metadata is escaped twice: values inside the DIDL are escaped for it, then the
            // whole DIDL is escaped as the text of CurrentURIMetaData, so an & in the name travels
            // as &amp;amp;. If this call throws, Play is never sent.
            Call(AvTransportUrl, AvTransportType, "SetAVTransportURI",
                "<InstanceID>0</InstanceID><CurrentURI>" + SecurityElement.Escape(s.Url) + "</CurrentURI>" +
                "<CurrentURIMetaData>" + SecurityElement.Escape(meta) + "</CurrentURIMetaData>");
            Call(AvTransportUrl, AvTransportType, "Play", "<InstanceID>0</InstanceID><Speed>1</Speed>");
        }

        public override void Stop()
        {
            // Unlike the Stop inside Play, errors here reach the caller.
            Call(AvTransportUrl, AvTransportType, "Stop", "<InstanceID>0</InstanceID>");
        }

        public override void SetVolume(int percent)
        {
            if (RenderingUrl.Length == 0) { Say(Name + " does not let Radio Go change its volume. Use its own remote."); return; }
            // Clamped to the range 0 to 100, so 150 sends 100 and -5 sends 0.
            int v = Math.Max(0, Math.Min(100, percent));
            Call(RenderingUrl, RenderingType, "SetVolume",
                "<InstanceID>0</InstanceID><Channel>Master</Channel><DesiredVolume>" + v + "</DesiredVolume>");
        }
    }
}
