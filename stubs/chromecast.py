#!/usr/bin/env python3
"""Stand-in for a Chromecast, for Radio Go's Cast to a TV or speaker. Run it only inside the private
network that stubs/run makes: it answers the mDNS query for _googlecast._tcp.local on 224.0.0.251:5353
with PTR, TXT (fn=its name), SRV (its port) and A records, and on its port speaks Cast v2 over TLS
(a self-signed certificate made at start) with the length-prefixed CastMessage framing: CONNECT,
PING/PONG, LAUNCH of the default media receiver, LOAD (it fetches the stream it is given), STOP,
SET_VOLUME and CLOSE. It logs what it is told and what it plays.
Run: python3 chromecast.py [--name NAME] [--host 127.0.0.2] [--port 8009]
"""
import argparse, json, os, socket, ssl, struct, subprocess, sys, tempfile, threading, time, urllib.request, uuid

APP_ID = "CC1AD845"
NS_CONNECTION = "urn:x-cast:com.google.cast.tp.connection"
NS_HEARTBEAT = "urn:x-cast:com.google.cast.tp.heartbeat"
NS_RECEIVER = "urn:x-cast:com.google.cast.receiver"
NS_MEDIA = "urn:x-cast:com.google.cast.media"


def log(text):
    print(time.strftime("%H:%M:%S"), text, flush=True)

# ---- CastMessage: 1 protocol_version, 2 source_id, 3 destination_id, 4 namespace, 5 payload_type, 6 payload_utf8

def varint(n):
    out = bytearray()
    while True:
        b, n = n & 0x7F, n >> 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def encode(source, dest, ns, payload):
    out = bytearray(b"\x08\x00")
    for field, text in ((2, source), (3, dest), (4, ns)):
        data = text.encode()
        out += bytes([field << 3 | 2]) + varint(len(data)) + data
    out += b"\x28\x00"
    data = json.dumps(payload).encode()
    return bytes(out + bytes([6 << 3 | 2]) + varint(len(data)) + data)


def decode(data):
    fields, p = {}, 0
    while p < len(data):
        key = data[p]; p += 1
        field, wire = key >> 3, key & 7
        n = shift = 0
        while True:
            b = data[p]; p += 1
            n |= (b & 0x7F) << shift; shift += 7
            if not b & 0x80:
                break
        if wire == 2:
            fields[field] = data[p:p + n].decode("utf-8", "replace"); p += n
        elif wire != 0:
            break
    return fields.get(2, ""), fields.get(3, ""), fields.get(4, ""), fields.get(6, "{}")

# ---- mDNS -----------------------------------------------------------------------------------

def name_bytes(name):
    return b"".join(bytes([len(p)]) + p.encode() for p in name.split(".")) + b"\x00"


def record(owner, rtype, data, ttl=120):
    return name_bytes(owner) + struct.pack(">HHIH", rtype, 0x8001, ttl, len(data)) + data


def mdns_answer(name, ident, host_ip, port):
    service = "_googlecast._tcp.local"
    instance = "%s.%s" % (ident, service)
    host = "%s.local" % ident
    txt = b"".join(bytes([len(t)]) + t for t in (b"id=" + ident.encode(), b"md=Chromecast", b"fn=" + name.encode(), b"ve=05"))
    records = [record(service, 12, name_bytes(instance)), record(instance, 16, txt),
               record(instance, 33, struct.pack(">HHH", 0, 0, port) + name_bytes(host)), record(host, 1, socket.inet_aton(host_ip))]
    return struct.pack(">HHHHHH", 0, 0x8400, 0, 1, 0, 3) + b"".join(records)


def asks_for_cast(data):
    """True when a query's question names _googlecast._tcp.local."""
    if len(data) < 12 or data[2] & 0x80:
        return False
    parts, p = [], 12
    while p < len(data) and data[p]:
        n = data[p]
        parts.append(data[p + 1:p + 1 + n].decode("ascii", "replace").lower())
        p += 1 + n
    return ".".join(parts) == "_googlecast._tcp.local"


def mdns(name, ident, host_ip, port):
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    s.bind(("", 5353))
    s.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, socket.inet_aton("224.0.0.251") + socket.inet_aton("127.0.0.1"))
    answer = mdns_answer(name, ident, host_ip, port)
    while True:
        data, sender = s.recvfrom(9000)
        if asks_for_cast(data):
            log("mDNS query from %s:%d, answered" % sender)
            s.sendto(answer, sender)

# ---- the receiver -----------------------------------------------------------------------------

class Receiver:
    def __init__(self, name):
        self.name, self.level, self.session, self.playing = name, 0.5, None, None
        self.lock = threading.Lock()

    def status(self, request_id=0):
        apps = [{"appId": APP_ID, "displayName": "Default Media Receiver", "sessionId": self.session,
                 "transportId": "web-" + self.session[:8], "namespaces": [{"name": NS_MEDIA}]}] if self.session else []
        return {"type": "RECEIVER_STATUS", "requestId": request_id, "status": {"applications": apps, "volume": {"level": self.level, "muted": False}}}

    def stop_playing(self):
        if self.playing:
            self.playing.set()
            self.playing = None

    def play(self, url, reply):
        """Fetches the stream; keeps reading it, as a receiver plays it, until told to stop."""
        self.stop_playing()
        stop = self.playing = threading.Event()

        def run():
            try:
                r = urllib.request.urlopen(urllib.request.Request(url, headers={"User-Agent": "CastStandIn"}), timeout=8)
                kind = r.headers.get("Content-Type", "")
                first = r.read(4096)
                if not kind.startswith("audio/") or not first:
                    raise IOError("not audio: " + kind)
            except Exception as e:
                log("could not play %s: %s" % (url, e))
                reply({"type": "MEDIA_STATUS", "status": [{"mediaSessionId": 1, "playerState": "IDLE", "idleReason": "ERROR"}]})
                return
            log("playing %s (%s)" % (url, kind))
            reply({"type": "MEDIA_STATUS", "status": [{"mediaSessionId": 1, "playerState": "PLAYING", "media": {"contentId": url}}]})
            got = len(first)
            while not stop.is_set():
                chunk = r.read(4096)
                if not chunk:
                    break
                got += len(chunk)
            log("stopped %s after %d bytes" % (url, got))

        threading.Thread(target=run, daemon=True).start()

    def serve(self, conn):
        lock = threading.Lock()

        def send(source, dest, ns, payload):
            data = encode(source, dest, ns, payload)
            with lock:
                conn.sendall(struct.pack(">I", len(data)) + data)

        def read(n):
            buf = b""
            while len(buf) < n:
                chunk = conn.recv(n - len(buf))
                if not chunk:
                    raise EOFError
                buf += chunk
            return buf

        try:
            while True:
                source, dest, ns, text = decode(read(struct.unpack(">I", read(4))[0]))
                msg = json.loads(text or "{}")
                kind, rid = msg.get("type"), msg.get("requestId", 0)
                if kind != "PING" and kind != "PONG":
                    log("told %s on %s" % (kind, ns.rsplit(".", 1)[-1]))
                if ns == NS_HEARTBEAT and kind == "PING":
                    send(dest, source, NS_HEARTBEAT, {"type": "PONG"})
                elif ns == NS_RECEIVER and kind == "LAUNCH":
                    if msg.get("appId") != APP_ID:
                        send("receiver-0", source, NS_RECEIVER, {"type": "LAUNCH_ERROR", "requestId": rid, "reason": "NOT_FOUND"})
                        continue
                    with self.lock:
                        self.session = self.session or str(uuid.uuid4())
                    send("receiver-0", source, NS_RECEIVER, self.status(rid))
                elif ns == NS_RECEIVER and kind == "STOP":
                    self.stop_playing()
                    self.session = None
                    send("receiver-0", source, NS_RECEIVER, self.status(rid))
                elif ns == NS_RECEIVER and kind == "SET_VOLUME":
                    self.level = float(msg.get("volume", {}).get("level", self.level))
                    log("volume %d%%" % round(self.level * 100))
                    send("receiver-0", source, NS_RECEIVER, self.status(rid))
                elif ns == NS_MEDIA and kind == "LOAD":
                    media = msg.get("media", {})
                    log("LOAD %s (%s)" % (media.get("metadata", {}).get("title", ""), media.get("contentId", "")))
                    self.play(media.get("contentId", ""), lambda p: send(dest, source, NS_MEDIA, dict(p, requestId=rid)))
                elif ns == NS_CONNECTION and kind == "CLOSE":
                    break
        except (EOFError, OSError, ValueError):
            pass
        finally:
            conn.close()


def main():
    a = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    a.add_argument("--name", default="Living Room TV")
    a.add_argument("--host", default="127.0.0.2", help="its own address on this machine")
    a.add_argument("--port", type=int, default=8009)
    o = a.parse_args()
    folder = tempfile.mkdtemp(prefix="cast-")
    key, cert = os.path.join(folder, "key.pem"), os.path.join(folder, "cert.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=" + o.name,
                    "-keyout", key, "-out", cert], check=True, capture_output=True)
    tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    tls.load_cert_chain(cert, key)
    listener = socket.create_server((o.host, o.port))
    ident = uuid.uuid5(uuid.NAMESPACE_DNS, o.name).hex
    threading.Thread(target=mdns, args=(o.name, ident, o.host, o.port), daemon=True).start()
    receiver = Receiver(o.name)
    log("Chromecast stand-in %r on %s:%d" % (o.name, o.host, o.port))
    while True:
        conn, peer = listener.accept()
        try:
            conn = tls.wrap_socket(conn, server_side=True)
        except (ssl.SSLError, OSError) as e:
            log("TLS failed with %s: %s" % (peer, e))
            conn.close()
            continue
        log("sender connected from %s:%d" % peer)
        threading.Thread(target=receiver.serve, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
