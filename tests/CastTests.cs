/*
 * Tests the cast-device helpers without real devices. Mdns.ReadCast reads a recorded mDNS answer
 * and rejects a query. Chromecast.Encode and Decode must round-trip a message and decode one built
 * by hand. Dlna.FromXml must pick the media renderer out of nested device descriptions and resolve
 * its control URLs. A Chromecast whose TLS handshake fails must connect again on the next call.
 * Each test stands alone; only the last opens a socket, a TCP listener on the loopback address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RadioGo;
using Xunit;

namespace RadioGo.Tests
{
    public class CastTests
    {
        // A Chromecast's answer to the _googlecast._tcp.local query, with compressed names: PTR, then
        // TXT (id, cd, rm, ve, md, ic, fn, ca, st, bs, nf, rs), SRV (port 8009) and A (192.168.1.40).
        const string Answer = "AACEAAAAAAEAAAADC19nb29nbGVjYXN0BF90Y3AFbG9jYWwAAAwAAQAAAHgAEg9DaHJvbWVjYXN0LTFhMmLADMAuABCAAQAAEZQAgw9pZD0xYTJiM2M0ZDVlNmYNY2Q9QUJDREVGMDEyMwNybT0FdmU9MDUNbWQ9Q2hyb21lY2FzdBJpYz0vc2V0dXAvaWNvbi5wbmcTZm49V29obnppbW1lciDDnGJlcgdjYT00MTAxBHN0PTAPYnM9RkE4RkNBMDAwMDAwBG5mPTEDcnM9wC4AIYABAAAAeAASAAAAAB9JBDFhMmIFbG9jYWwABDFhMmIFbG9jYWwAAAGAAQAAAHgABMCoASg=";

        [Fact]
        public void ReadCastTakesNameAddressAndPortFromAnAnswer()
        {
            byte[] answer = Convert.FromBase64String(Answer);
            // Name, address and port come from three different records of one answer, so ReadCast
            // has to join them into one result.
            var info = Mdns.ReadCast(answer);
            Assert.Equal("Wohnzimmer Über", info.Name);
            Assert.Equal("192.168.1.40", info.Ip.ToString());
            Assert.Equal(8009, info.Port);

            // A query is not an answer.
            Assert.Null(Mdns.ReadCast(Mdns.Query("_googlecast._tcp.local")));
        }

        [Fact]
        public void CastMessagesRoundTrip()
        {
            // The 300-character padding and the non-ASCII letter make the round trip cover long
            // payloads and text beyond plain ASCII, not only short strings.
            string payload = "{\"type\":\"LOAD\",\"title\":\"Radyo Ñ\"," + "\"pad\":\"" + new string('x', 300) + "\"}";
            var m = Chromecast.Decode(Chromecast.Encode("sender-radiogo", "web-5", "urn:x-cast:com.google.cast.media", payload));
            // Decode gives the four strings in the same order as Encode takes them: source,
            // destination, namespace, payload.
            Assert.Equal(new[] { "sender-radiogo", "web-5", "urn:x-cast:com.google.cast.media", payload }, m);

            // A device's message may carry fields in another order, and ones that are not used
            // (payload_type, protocol_version, payload_binary).
            var other = new byte[] { 0x28, 0x00, 0x22, 0x02, (byte)'n', (byte)'s', 0x08, 0x00, 0x3A, 0x01, 0x07, 0x32, 0x01, (byte)'r' };
            // A field that the message does not carry comes back as null in its slot, and the
            // fields named above are skipped instead of failing the decode.
            Assert.Equal(new[] { null, null, "ns", "r" }, Chromecast.Decode(other));
        }

        [Fact]
        public void FromXmlFindsTheRendererInsideAnotherDevice()
        {
            const string xml = "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
                "<deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType><friendlyName>Sound Bar</friendlyName><deviceList>" +
                "<device><deviceType>urn:schemas-upnp-org:device:Subwoofer:1</deviceType><friendlyName>Sub</friendlyName></device>" +
                "<device><deviceType>urn:schemas-upnp-org:device:MediaRenderer:1</deviceType><friendlyName> Kitchen </friendlyName><serviceList>" +
                "<service><serviceType>urn:schemas-upnp-org:service:AVTransport:2</serviceType><controlURL>/ctl/av</controlURL></service>" +
                "<service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>rc</controlURL></service>" +
                "</serviceList></device></deviceList></device></root>";
            // The root is a Basic device and its first child a Subwoofer with no services, so
            // FromXml must go on to the MediaRenderer child. Its friendly name is trimmed, and its
            // host comes from the description URL.
            var d = Dlna.FromXml(xml, "http://192.168.1.50:49152/desc/root.xml");
            Assert.Equal("Kitchen", d.Name);
            Assert.Equal("192.168.1.50", d.Address);
            Assert.Equal("http://192.168.1.50:49152/ctl/av", d.AvTransportUrl);
            Assert.Equal("urn:schemas-upnp-org:service:AVTransport:2", d.AvTransportType);
            Assert.Equal("http://192.168.1.50:49152/desc/rc", d.RenderingUrl);

            string withBase = xml.Replace("device-1-0\"><device>", "device-1-0\"><URLBase>http://10.0.0.9:8080/</URLBase><device>");
            // A URLBase element overrides the description URL as the base, even for a description
            // fetched from another host.
            Assert.Equal("http://10.0.0.9:8080/ctl/av", Dlna.FromXml(withBase, "http://192.168.1.50:49152/x.xml").AvTransportUrl);
            // Renaming the AVTransport service removes the only service that makes the device
            // usable, and FromXml then gives null rather than a device without a transport URL.
            Assert.Null(Dlna.FromXml(xml.Replace("AVTransport", "ContentDirectory"), "http://192.168.1.50:49152/x.xml"));

            // A device inside the renderer, listed after its services, keeps its own control URLs.
            string inner = xml.Replace("</serviceList></device>", "</serviceList><deviceList><device><deviceType>urn:schemas-upnp-org:device:Zone:1</deviceType><serviceList>" +
                "<service><serviceType>urn:schemas-upnp-org:service:AVTransport:1</serviceType><controlURL>/zone/av</controlURL></service>" +
                "<service><serviceType>urn:schemas-upnp-org:service:RenderingControl:1</serviceType><controlURL>/zone/rc</controlURL></service>" +
                "</serviceList></device></deviceList></device>");
            // The inner Zone device lists /zone/av and /zone/rc; the asserts below show they do
            // not replace the renderer's own URLs, although they come later in the document.
            d = Dlna.FromXml(inner, "http://192.168.1.50:49152/desc/root.xml");
            Assert.Equal("http://192.168.1.50:49152/ctl/av", d.AvTransportUrl);
            Assert.Equal("http://192.168.1.50:49152/desc/rc", d.RenderingUrl);
        }

        [Fact]
        public void AChromecastWhoseHandshakeFailedConnectsAgainOnTheNextCall()
        {
            // Port 0 lets the system choose a free port, which is read back from LocalEndpoint
            // below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int accepted = 0;
            // Each connection is closed at once, so the TLS handshake fails.
            new Thread(() =>
            {
                // The counter is incremented before the connection is closed, so by the time a
                // handshake fails its connection has already been counted.
                try { while (true) { var c = listener.AcceptTcpClient(); Interlocked.Increment(ref accepted); c.Close(); } }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            var cast = new Chromecast(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port) { Name = "Den" };
            Assert.ThrowsAny<Exception>(() => cast.SetVolume(40));
            Assert.ThrowsAny<Exception>(() => cast.SetVolume(40));
            listener.Stop();
            // Two accepted connections for two calls show the second SetVolume opened a new
            // connection instead of keeping the one whose handshake failed.
            Assert.Equal(2, accepted);
        }
    }
}
