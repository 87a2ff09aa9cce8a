#!/usr/bin/env python3
"""Stand-in for a DLNA media renderer (a speaker or TV), for Radio Go's Cast to a TV or speaker. Run it
only inside the private network that stubs/run makes: it answers the SSDP M-SEARCH for MediaRenderer
on 239.255.255.250:1900 with the LOCATION of its description, serves that description (a sound bar
holding a MediaRenderer with AVTransport and RenderingControl), and answers the SOAP calls
SetAVTransportURI (it fetches the stream), Play, Stop and SetVolume, with a SOAP fault and an
errorDescription for what it refuses. It logs what it is told.
Run: python3 dlna.py [--name NAME] [--host 127.0.0.3] [--port 8420]
"""
import argparse, re, socket, struct, threading, time, urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

RENDERER = "urn:schemas-upnp-org:device:MediaRenderer:1"


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)


def description(name):
    service = "<service><serviceType>urn:schemas-upnp-org:service:%s:1</serviceType><serviceId>urn:upnp-org:serviceId:%s</serviceId>" \
              "<SCPDURL>/scpd/%s.xml</SCPDURL><controlURL>/control/%s</controlURL><eventSubURL>/event/%s</eventSubURL></service>"
    return ('<?xml version="1.0"?><root xmlns="urn:schemas-upnp-org:device-1-0"><specVersion><major>1</major><minor>0</minor></specVersion>'
            '<device><deviceType>urn:schemas-upnp-org:device:Basic:1</deviceType><friendlyName>%s Sound Bar</friendlyName>'
            '<deviceList><device><deviceType>%s</deviceType><friendlyName>%s</friendlyName><UDN>uuid:radiogo-dlna-stand-in</UDN>'
            '<serviceList>%s%s</serviceList></device></deviceList></device></root>'
            % (escape(name), RENDERER, escape(name), service % (("AVTransport",) * 5), service % (("RenderingControl",) * 5)))


def fault(code, text):
    return ('<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><s:Fault>'
            '<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns="urn:schemas-upnp-org:control-1-0">'
            '<errorCode>%d</errorCode><errorDescription>%s</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>' % (code, escape(text)))


def done(action, service):
    return ('<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>'
            '<u:%sResponse xmlns:u="%s"/></s:Body></s:Envelope>' % (action, service))


class Renderer:
    def __init__(self):
        self.uri, self.volume, self.stop = "", 50, None

    def fetch(self, url):
        """Opens the stream and checks that it is audio; None when it cannot be played."""
        try:
            r = urllib.request.urlopen(urllib.request.Request(url, headers={"User-Agent": "DlnaStandIn"}), timeout=8)
            if r.headers.get("Content-Type", "").startswith("audio/") and r.read(4096):
                return r
        except Exception as e:
            log("could not fetch %s: %s" % (url, e))
        return None

    def play(self):
        self.halt()
        r = self.fetch(self.uri)
        if r is None:
            return False
        stop = self.stop = threading.Event()

        def run():
            got = 0
            while not stop.is_set():
                chunk = r.read(4096)
                if not chunk:
                    break
                got += len(chunk)
            log("stopped %s after %d bytes" % (r.url, got))

        log("playing %s" % self.uri)
        threading.Thread(target=run, daemon=True).start()
        return True

    def halt(self):
        if self.stop:
            self.stop.set()
            self.stop = None


class Handler(BaseHTTPRequestHandler):
    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body, ctype='text/xml; charset="utf-8"'):
        data = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path == "/description.xml":
            log("description read by %s" % self.client_address[0])
            return self.reply(200, description(self.server.name))
        self.reply(404, "")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8", "replace")
        m = re.match(r'"?([^#"]+)#(\w+)"?', self.headers.get("SOAPACTION", ""))
        if not m or self.path not in ("/control/AVTransport", "/control/RenderingControl"):
            return self.reply(500, fault(401, "Invalid Action"))
        service, action = m.groups()
        arg = lambda n: (re.search(r"<%s>(.*?)</%s>" % (n, n), body, re.S) or [None, ""])[1]
        r = self.server.renderer
        log("told %s" % action)
        if action == "SetAVTransportURI":
            uri = arg("CurrentURI").replace("&amp;", "&").replace("&lt;", "<").replace("&gt;", ">")
            probe = r.fetch(uri)
            if probe is None:
                return self.reply(500, fault(716, "Resource not found: %s" % uri))
            probe.close()
            r.uri = uri
            log("station set: %s" % uri)
        elif action == "Play":
            if not r.uri:
                return self.reply(500, fault(701, "Transition not available: no station was set"))
            if not r.play():
                return self.reply(500, fault(716, "Resource not found: %s" % r.uri))
        elif action == "Stop":
            r.halt()
        elif action == "SetVolume":
            try:
                r.volume = max(0, min(100, int(arg("DesiredVolume"))))
            except ValueError:
                return self.reply(500, fault(402, "Invalid Args"))
            log("volume %d%%" % r.volume)
        else:
            return self.reply(500, fault(401, "Invalid Action"))
        self.reply(200, done(action, service))


def ssdp(location):
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind(("", 1900))
    s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("239.255.255.250") + socket.inet_aton("127.0.0.1"))
    while True:
        data, sender = s.recvfrom(9000)
        text = data.decode("ascii", "replace")
        st = re.search(r"^ST:\s*(\S+)", text, re.I | re.M)
        if text.startswith("M-SEARCH") and st and st.group(1) in (RENDERER, "ssdp:all", "upnp:rootdevice"):
            log("M-SEARCH from %s:%d, answered" % sender)
            s.sendto(("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=1800\r\nEXT:\r\nLOCATION: %s\r\nSERVER: Linux UPnP/1.0 DlnaStandIn/1.0\r\n"
                      "ST: %s\r\nUSN: uuid:radiogo-dlna-stand-in::%s\r\n\r\n" % (location, st.group(1), st.group(1))).encode(), sender)


def main():
    a = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    a.add_argument("--name", default="Kitchen Speaker")
    a.add_argument("--host", default="127.0.0.3", help="its own address on this machine")
    a.add_argument("--port", type=int, default=8420)
    o = a.parse_args()
    server = ThreadingHTTPServer((o.host, o.port), Handler)
    server.daemon_threads = True
    server.name, server.renderer = o.name, Renderer()
    threading.Thread(target=ssdp, args=("http://%s:%d/description.xml" % (o.host, o.port),), daemon=True).start()
    log("DLNA renderer stand-in %r on %s:%d" % (o.name, o.host, o.port))
    server.serve_forever()


if __name__ == "__main__":
    main()
