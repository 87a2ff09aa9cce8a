/* Stand-in for the BASS audio library (bass.dll from un4seen.com), written from Radio Go's
 * calls in src/Bass.cs and src/Player.cs. Built as libbass.so beside RadioGo.exe, where Mono
 * looks for bass.dll. The sound device is a null device: nothing is heard, but the network side
 * is real. BASS_StreamCreateURL connects over HTTP, follows redirects and .pls/.m3u playlists,
 * checks that the answer is audio, then reads the stream on its own thread and hands every block
 * to the DOWNLOADPROC; the end of the stream fires the BASS_SYNC_END syncs. What a channel is
 * told (volume, pan, equalizer bands, device) is kept, readable, and written to the log file
 * named by BASS_LOG when it is set. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef void DOWNLOADPROC(const void *buffer, DWORD length, void *user);
typedef void SYNCPROC(DWORD handle, DWORD channel, DWORD data, void *user);

typedef struct { const char *name, *driver; DWORD flags; } BASS_DEVICEINFO;
typedef struct { DWORD freq, chans, flags, ctype, origres, plugin, sample; const char *filename; } BASS_CHANNELINFO;
typedef struct { float fCenter, fBandwidth, fGain; } BASS_DX8_PARAMEQ;

enum { ERR_OK = 0, ERR_FILEOPEN = 2, ERR_HANDLE = 5, ERR_INIT = 8, ERR_SSL = 10, ERR_ALREADY = 14, ERR_ILLPARAM = 20,
       ERR_DEVICE = 23, ERR_NONET = 32, ERR_TIMEOUT = 40, ERR_FILEFORM = 41, ERR_UNKNOWN = -1 };
enum { CONFIG_NET_TIMEOUT = 11, CONFIG_NET_AGENT = 16, CONFIG_NET_PLAYLIST = 21, CONFIG_NET_READTIMEOUT = 37 };
enum { ATTRIB_VOL = 2, ATTRIB_PAN = 3 };
enum { SYNC_END = 2, SYNC_DEV_FAIL = 14 };
enum { DEVICE_ENABLED = 1, DEVICE_DEFAULT = 2, DEVICE_INIT = 4 };
#define BASS_UNICODE 0x80000000u
#define CTYPE_MP3 0x10005
#define CTYPE_AAC 0x10b00
#define CTYPE_MP4 0x10b01
#define FX_PARAMEQ 7
#define MAXSYNC 8
#define MAXFX 4

/* Device 0 is "no sound"; 1 is the Default entry; the rest are named outputs. */
static const char *device_names[] = { "No sound", "Default", "Speakers (null audio)", "Headphones (null audio)", "HDMI TV (null audio)" };
#define NDEVICES 5
#define DEFAULT_DEVICE 2
static int device_ready[NDEVICES];
static int current_device = -1;

static int net_timeout = 5000, net_readtimeout = 0, net_playlist = 0;
static char agent[256] = "BASS/2.4";
static __thread int error_code;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { DWORD handle; int type; SYNCPROC *proc; void *user; } Sync;
typedef struct { DWORD handle; BASS_DX8_PARAMEQ p; } Fx;
typedef struct { float from, to; double start; int ms; } Slide;
typedef struct Chan {
    DWORD handle;
    int fd, refs, freed, ended, playing, device;
    DWORD ctype;
    char url[2048];
    float vol, pan;
    Slide slide[2];
    Sync syncs[MAXSYNC];
    Fx fx[MAXFX];
    DOWNLOADPROC *proc;
    void *user;
    unsigned char *first;
    int firstlen;
    pthread_t reader;
    pthread_mutex_t calls;          /* held while a callback runs, so a freed stream makes no more */
} Chan;

#define MAXCHAN 256
static Chan *chans[MAXCHAN];
static DWORD next_handle = 0x10000;

static int fail(int code) { error_code = code; return 0; }
static int ok(void) { error_code = ERR_OK; return 1; }

static void logf_(const char *fmt, ...)
{
    const char *path = getenv("BASS_LOG");
    if (!path || !*path) return;
    FILE *f = fopen(path, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static double now_ms(void) { struct timeval tv; gettimeofday(&tv, NULL); return tv.tv_sec * 1000.0 + tv.tv_usec / 1000.0; }

/* ---- setup --------------------------------------------------------------------------- */

DWORD BASS_GetVersion(void) { return 0x02041100; }

int BASS_Init(int device, DWORD freq, DWORD flags, void *win, void *clsid)
{
    (void)freq; (void)flags; (void)win; (void)clsid;
    if (device == -1) device = DEFAULT_DEVICE;
    if (device < 0 || device >= NDEVICES) return fail(ERR_DEVICE);
    pthread_mutex_lock(&lock);
    int already = device_ready[device];
    device_ready[device] = 1;
    current_device = device;
    pthread_mutex_unlock(&lock);
    if (already) return fail(ERR_ALREADY);
    logf_("init device %d (%s)", device, device_names[device]);
    return ok();
}

int BASS_Free(void)
{
    pthread_mutex_lock(&lock);
    int was = current_device;
    if (was >= 0) device_ready[was] = 0;
    current_device = -1;
    for (int i = 0; i < NDEVICES; i++) if (device_ready[i]) current_device = i;
    pthread_mutex_unlock(&lock);
    if (was < 0) return fail(ERR_INIT);
    logf_("free device %d", was);
    return ok();
}

int BASS_SetDevice(DWORD device)
{
    if (device >= NDEVICES) return fail(ERR_DEVICE);
    if (!device_ready[device]) return fail(ERR_INIT);
    current_device = (int)device;
    logf_("device %u (%s)", device, device_names[device]);
    return ok();
}

int BASS_GetDeviceInfo(DWORD device, BASS_DEVICEINFO *info)
{
    if (device >= NDEVICES || !info) return fail(ERR_DEVICE);
    info->name = device_names[device];
    info->driver = device == 0 ? NULL : "null";
    info->flags = DEVICE_ENABLED | (device == DEFAULT_DEVICE ? DEVICE_DEFAULT : 0) | (device_ready[device] ? DEVICE_INIT : 0);
    return ok();
}

int BASS_SetConfig(DWORD option, DWORD value)
{
    switch (option) {
    case CONFIG_NET_TIMEOUT: net_timeout = (int)value; break;
    case CONFIG_NET_READTIMEOUT: net_readtimeout = (int)value; break;
    case CONFIG_NET_PLAYLIST: net_playlist = (int)value; break;
    default: return fail(ERR_ILLPARAM);
    }
    return ok();
}

int BASS_SetConfigPtr(DWORD option, const char *value)
{
    if (option != CONFIG_NET_AGENT) return fail(ERR_ILLPARAM);
    snprintf(agent, sizeof agent, "%s", value ? value : "");
    return ok();
}

/* No add-ons are known to this stand-in. */
DWORD BASS_PluginLoad(const void *file, DWORD flags)
{
    (void)file; (void)flags;
    return (DWORD)fail(ERR_FILEFORM);
}

int BASS_ErrorGetCode(void) { return error_code; }

/* ---- channels ------------------------------------------------------------------------ */

/* Finds a live channel and takes a reference; drop it with release(). */
static Chan *take(DWORD handle)
{
    Chan *c = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAXCHAN; i++)
        if (chans[i] && chans[i]->handle == handle) { c = chans[i]; c->refs++; break; }
    pthread_mutex_unlock(&lock);
    if (!c) error_code = ERR_HANDLE;
    return c;
}

static void release(Chan *c)
{
    pthread_mutex_lock(&lock);
    int last = --c->refs == 0;
    pthread_mutex_unlock(&lock);
    if (last) {
        pthread_mutex_destroy(&c->calls);
        free(c->first);
        free(c);
    }
}

static float slid(Chan *c, int which, float plain)
{
    Slide *s = &c->slide[which];
    if (s->ms <= 0) return plain;
    double t = (now_ms() - s->start) / s->ms;
    if (t >= 1) { s->ms = 0; return s->to; }
    return s->from + (s->to - s->from) * (float)t;
}

int BASS_ChannelGetInfo(DWORD handle, BASS_CHANNELINFO *info)
{
    Chan *c = take(handle);
    if (!c) return 0;
    memset(info, 0, sizeof *info);
    info->freq = 44100;
    info->chans = 2;
    info->ctype = c->ctype;
    info->filename = c->url;
    release(c);
    return ok();
}

int BASS_ChannelPlay(DWORD handle, int restart)
{
    (void)restart;
    Chan *c = take(handle);
    if (!c) return 0;
    c->playing = 1;
    logf_("play %u on device %d", handle, c->device);
    release(c);
    return ok();
}

DWORD BASS_ChannelIsActive(DWORD handle)
{
    Chan *c = take(handle);
    if (!c) return 0;
    DWORD state = c->playing && !c->ended ? 1 : 0;
    release(c);
    error_code = ERR_OK;
    return state;
}

static int attrib_index(DWORD attrib) { return attrib == ATTRIB_VOL ? 0 : attrib == ATTRIB_PAN ? 1 : -1; }

int BASS_ChannelSetAttribute(DWORD handle, DWORD attrib, float value)
{
    int a = attrib_index(attrib);
    if (a < 0) return fail(ERR_ILLPARAM);
    Chan *c = take(handle);
    if (!c) return 0;
    c->slide[a].ms = 0;
    if (a == 0) c->vol = value; else c->pan = value;
    logf_("%s %u %.2f", a == 0 ? "volume" : "pan", handle, value);
    release(c);
    return ok();
}

int BASS_ChannelSlideAttribute(DWORD handle, DWORD attrib, float value, DWORD time)
{
    int a = attrib_index(attrib);
    if (a < 0) return fail(ERR_ILLPARAM);
    Chan *c = take(handle);
    if (!c) return 0;
    float *plain = a == 0 ? &c->vol : &c->pan;
    Slide *s = &c->slide[a];
    s->from = slid(c, a, *plain);
    s->to = value;
    s->start = now_ms();
    s->ms = (int)time;
    *plain = value;
    logf_("%s %u slides to %.2f in %u ms", a == 0 ? "volume" : "pan", handle, value, time);
    release(c);
    return ok();
}

int BASS_ChannelGetAttribute(DWORD handle, DWORD attrib, float *value)
{
    int a = attrib_index(attrib);
    if (a < 0) return fail(ERR_ILLPARAM);
    Chan *c = take(handle);
    if (!c) return 0;
    *value = slid(c, a, a == 0 ? c->vol : c->pan);
    release(c);
    return ok();
}

DWORD BASS_ChannelSetSync(DWORD handle, DWORD type, uint64_t param, SYNCPROC *proc, void *user)
{
    (void)param;
    Chan *c = take(handle);
    if (!c) return 0;
    DWORD h = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAXSYNC; i++)
        if (!c->syncs[i].handle) {
            c->syncs[i] = (Sync){ h = ++next_handle, (int)(type & 0xffffff), proc, user };
            break;
        }
    pthread_mutex_unlock(&lock);
    release(c);
    if (!h) return (DWORD)fail(ERR_UNKNOWN);
    error_code = ERR_OK;
    return h;
}

int BASS_ChannelSetDevice(DWORD handle, DWORD device)
{
    if (device >= NDEVICES) return fail(ERR_DEVICE);
    if (!device_ready[device]) return fail(ERR_INIT);
    Chan *c = take(handle);
    if (!c) return 0;
    c->device = (int)device;
    logf_("channel %u moves to device %u (%s)", handle, device, device_names[device]);
    release(c);
    return ok();
}

DWORD BASS_ChannelSetFX(DWORD handle, DWORD type, int priority)
{
    (void)priority;
    if (type != FX_PARAMEQ) return (DWORD)fail(ERR_ILLPARAM);
    Chan *c = take(handle);
    if (!c) return 0;
    DWORD h = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAXFX; i++)
        if (!c->fx[i].handle) { c->fx[i] = (Fx){ h = ++next_handle, { 8000, 12, 0 } }; break; }
    pthread_mutex_unlock(&lock);
    release(c);
    if (!h) return (DWORD)fail(ERR_UNKNOWN);
    error_code = ERR_OK;
    return h;
}

static Fx *find_fx(DWORD fx, Chan **owner)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAXCHAN; i++)
        for (int j = 0; chans[i] && j < MAXFX; j++)
            if (chans[i]->fx[j].handle == fx) {
                *owner = chans[i];
                chans[i]->refs++;
                pthread_mutex_unlock(&lock);
                return &chans[i]->fx[j];
            }
    pthread_mutex_unlock(&lock);
    error_code = ERR_HANDLE;
    return NULL;
}

int BASS_ChannelRemoveFX(DWORD handle, DWORD fx)
{
    Chan *c;
    Fx *f = find_fx(fx, &c);
    if (!f) return 0;
    int mine = c->handle == handle;
    if (mine) { f->handle = 0; logf_("equalizer band %u removed", fx); }
    release(c);
    return mine ? ok() : fail(ERR_HANDLE);
}

int BASS_FXSetParameters(DWORD fx, const BASS_DX8_PARAMEQ *p)
{
    Chan *c;
    Fx *f = find_fx(fx, &c);
    if (!f) return 0;
    f->p = *p;
    logf_("equalizer band %u: %.0f Hz, %.0f semitones, %+.0f dB", fx, p->fCenter, p->fBandwidth, p->fGain);
    release(c);
    return ok();
}

int BASS_StreamFree(DWORD handle)
{
    Chan *c = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAXCHAN; i++)
        if (chans[i] && chans[i]->handle == handle) { c = chans[i]; chans[i] = NULL; break; }
    if (c) { c->freed = 1; shutdown(c->fd, SHUT_RDWR); }
    pthread_mutex_unlock(&lock);
    if (!c) return fail(ERR_HANDLE);
    /* Waits for a callback under way, unless it is that callback's own thread calling. */
    if (!pthread_equal(pthread_self(), c->reader)) { pthread_mutex_lock(&c->calls); pthread_mutex_unlock(&c->calls); }
    logf_("free %u", handle);
    release(c);
    return ok();
}

/* ---- the network side ---------------------------------------------------------------- */

static int wait_for(int fd, short what, int ms)
{
    struct pollfd p = { fd, what, 0 };
    int r;
    do r = poll(&p, 1, ms > 0 ? ms : -1); while (r < 0 && errno == EINTR);
    return r;
}

/* Connects to host:port within the timeout; 0 or a BASS error code in *err. */
static int dial(const char *host, const char *port, int *err)
{
    struct addrinfo hints = { 0 }, *list, *a;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &list) != 0) { *err = ERR_NONET; return -1; }
    *err = ERR_FILEOPEN;
    int fd = -1;
    for (a = list; a; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0) continue;
        fcntl(fd, F_SETFL, O_NONBLOCK);
        int r = connect(fd, a->ai_addr, a->ai_addrlen);
        if (r < 0 && errno == EINPROGRESS) {
            if (wait_for(fd, POLLOUT, net_timeout) == 0) { *err = ERR_TIMEOUT; close(fd); fd = -1; continue; }
            int e = 0;
            socklen_t len = sizeof e;
            getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &len);
            r = e ? -1 : 0;
        }
        if (r == 0) { fcntl(fd, F_SETFL, 0); break; }
        close(fd);
        fd = -1;
    }
    freeaddrinfo(list);
    if (fd >= 0) *err = 0;
    return fd;
}

/* Reads into buf until it holds want bytes, the peer closes, or the timeout passes. */
static int read_some(int fd, char *buf, int have, int want, int ms)
{
    while (have < want) {
        if (wait_for(fd, POLLIN, ms) <= 0) break;
        ssize_t n = recv(fd, buf + have, want - have, 0);
        if (n <= 0) break;
        have += (int)n;
    }
    return have;
}

static const char *header(const char *head, const char *name, char *out, int size)
{
    size_t n = strlen(name);
    for (const char *p = strstr(head, "\r\n"); p; p = strstr(p + 2, "\r\n"))
        if (strncasecmp(p + 2, name, n) == 0 && p[2 + n] == ':') {
            const char *v = p + 3 + n;
            while (*v == ' ' || *v == '\t') v++;
            int i = 0;
            while (v[i] && v[i] != '\r' && i < size - 1) { out[i] = v[i]; i++; }
            out[i] = 0;
            return out;
        }
    out[0] = 0;
    return NULL;
}

static int ends_with(const char *s, const char *tail)
{
    size_t a = strlen(s), b = strlen(tail);
    return a >= b && strcasecmp(s + a - b, tail) == 0;
}

/* The first address in a .pls (FileN=) or .m3u (first line not starting with '#'). */
static int playlist_entry(char *body, char *out, int size)
{
    for (char *line = strtok(body, "\r\n"); line; line = strtok(NULL, "\r\n")) {
        while (isspace((unsigned char)*line)) line++;
        char *v = line;
        if (strncasecmp(line, "File", 4) == 0 && strchr(line, '=')) v = strchr(line, '=') + 1;
        if (strncasecmp(v, "http://", 7) == 0 || strncasecmp(v, "https://", 8) == 0) {
            snprintf(out, size, "%s", v);
            return 1;
        }
    }
    return 0;
}

/* What the first bytes of the body are: MP3 frames (or an ID3 tag), ADTS AAC, or an MP4 file. */
static DWORD sniff(const unsigned char *b, int n)
{
    if (n >= 3 && memcmp(b, "ID3", 3) == 0) return CTYPE_MP3;
    if (n >= 8 && memcmp(b + 4, "ftyp", 4) == 0) return CTYPE_MP4;
    if (n >= 2 && b[0] == 0xFF && (b[1] & 0xF6) == 0xF0) return CTYPE_AAC;
    if (n >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0) return CTYPE_MP3;
    return 0;
}

/* Opens url, following redirects and playlists. On success the socket is returned with the
 * codec and the first body bytes; otherwise -1 and a BASS error code. */
static int open_url(const char *start, char *final, int finalsize, DWORD *ctype, unsigned char **first, int *firstlen, int *err)
{
    char url[2048], head[8192];
    snprintf(url, sizeof url, "%s", start);
    for (int hop = 0; hop < 8; hop++) {
        char host[256], port[8], path[2048];
        int tls = strncasecmp(url, "https://", 8) == 0;
        if (!tls && strncasecmp(url, "http://", 7) != 0) { *err = ERR_FILEOPEN; return -1; }
        const char *p = url + (tls ? 8 : 7);
        snprintf(port, sizeof port, tls ? "443" : "80");
        size_t hl = strcspn(p, ":/?#");
        if (hl == 0 || hl >= sizeof host) { *err = ERR_FILEOPEN; return -1; }
        memcpy(host, p, hl);
        host[hl] = 0;
        p += hl;
        if (*p == ':') { size_t pl = strcspn(++p, "/?#"); snprintf(port, sizeof port, "%.*s", (int)pl, p); p += pl; }
        snprintf(path, sizeof path, "%s%s", *p == '/' ? "" : "/", p);

        int fd = dial(host, port, err);
        if (fd < 0) return -1;
        if (tls) { close(fd); *err = ERR_SSL; return -1; }   /* this stand-in speaks no TLS */
        char req[3072];
        int rl = snprintf(req, sizeof req, "GET %s HTTP/1.0\r\nHost: %s%s%s\r\nUser-Agent: %s\r\nAccept: */*\r\nIcy-MetaData: 0\r\nConnection: close\r\n\r\n",
                          path, host, strcmp(port, "80") ? ":" : "", strcmp(port, "80") ? port : "", agent);
        if (send(fd, req, rl, MSG_NOSIGNAL) != rl) { close(fd); *err = ERR_FILEOPEN; return -1; }

        int n = 0;
        char *end = NULL;
        while (!end && n < (int)sizeof head - 1) {
            int got = read_some(fd, head, n, n + 1, net_timeout);
            if (got == n) break;
            n = got;
            head[n] = 0;
            end = strstr(head, "\r\n\r\n");
        }
        if (!end) { close(fd); *err = n == 0 ? ERR_TIMEOUT : ERR_FILEFORM; return -1; }
        int status = 0;
        if (sscanf(head, "HTTP/%*s %d", &status) != 1 && sscanf(head, "ICY %d", &status) != 1) { close(fd); *err = ERR_FILEFORM; return -1; }
        char type[128], location[2048];
        header(head, "Content-Type", type, sizeof type);
        int bodylen = n - (int)(end + 4 - head);
        char *body = end + 4;

        if (status >= 300 && status < 400 && header(head, "Location", location, sizeof location)) {
            close(fd);
            snprintf(url, sizeof url, "%s", location);
            continue;
        }
        if (status < 200 || status >= 300) { close(fd); *err = ERR_FILEOPEN; return -1; }

        int is_list = strcasestr(type, "scpls") || strcasestr(type, "mpegurl") || ends_with(path, ".pls") || ends_with(path, ".m3u");
        if (is_list) {
            char list[16384];
            memcpy(list, body, bodylen);
            int len = read_some(fd, list, bodylen, sizeof list - 1, net_timeout);
            list[len] = 0;
            close(fd);
            if (!net_playlist || !playlist_entry(list, url, sizeof url)) { *err = ERR_FILEFORM; return -1; }
            continue;
        }

        /* The codec comes from the content type, and the first bytes must agree. */
        unsigned char *buf = malloc(4096);
        memcpy(buf, body, bodylen);
        int have = read_some(fd, (char *)buf, bodylen, 16, net_timeout);
        DWORD seen = sniff(buf, have), want = 0;
        if (strcasestr(type, "audio/mpeg") || strcasestr(type, "audio/mp3")) want = CTYPE_MP3;
        else if (strcasestr(type, "aac")) want = CTYPE_AAC;
        else if (strcasestr(type, "audio/mp4") || strcasestr(type, "m4a")) want = CTYPE_MP4;
        else if (!strncasecmp(type, "text/", 5) || strcasestr(type, "json") || strcasestr(type, "xml")) seen = 0;
        if (!seen || (want && want != seen && !(want == CTYPE_MP4 && seen == CTYPE_AAC))) { free(buf); close(fd); *err = ERR_FILEFORM; return -1; }
        *ctype = want ? want : seen;
        *first = (unsigned char *)buf;
        *firstlen = have;
        snprintf(final, finalsize, "%s", url);
        *err = 0;
        return fd;
    }
    *err = ERR_FILEOPEN;
    return -1;
}

static void *read_stream(void *arg)
{
    Chan *c = arg;
    char buf[16384];
    int n = c->firstlen;
    memcpy(buf, c->first, n);
    for (;;) {
        if (n > 0) {
            pthread_mutex_lock(&c->calls);
            if (!c->freed && c->proc) c->proc(buf, (DWORD)n, c->user);
            pthread_mutex_unlock(&c->calls);
        }
        if (c->freed) break;
        if (wait_for(c->fd, POLLIN, net_readtimeout) <= 0) break;
        ssize_t got = recv(c->fd, buf, sizeof buf, 0);
        if (got <= 0) break;
        n = (int)got;
    }
    close(c->fd);
    if (!c->freed) {
        c->ended = 1;
        logf_("stream %u ended", c->handle);
        Sync syncs[MAXSYNC];
        pthread_mutex_lock(&lock);
        memcpy(syncs, c->syncs, sizeof syncs);
        pthread_mutex_unlock(&lock);
        pthread_mutex_lock(&c->calls);
        for (int i = 0; i < MAXSYNC && !c->freed; i++)
            if (syncs[i].handle && syncs[i].type == SYNC_END && syncs[i].proc) syncs[i].proc(syncs[i].handle, c->handle, 0, syncs[i].user);
        pthread_mutex_unlock(&c->calls);
    }
    release(c);
    return NULL;
}

DWORD BASS_StreamCreateURL(const void *url, DWORD offset, DWORD flags, DOWNLOADPROC *proc, void *user)
{
    (void)offset;
    if (current_device < 0) return (DWORD)fail(ERR_INIT);
    char u[2048];
    if (flags & BASS_UNICODE) {
        const uint16_t *w = url;
        int i = 0;
        for (; w[i] && i < (int)sizeof u - 1; i++) u[i] = w[i] < 0x80 ? (char)w[i] : '?';
        u[i] = 0;
    } else snprintf(u, sizeof u, "%s", (const char *)url);

    Chan *c = calloc(1, sizeof *c);
    int err;
    c->fd = open_url(u, c->url, sizeof c->url, &c->ctype, &c->first, &c->firstlen, &err);
    if (c->fd < 0) {
        logf_("open %s failed: error %d", u, err);
        free(c);
        return (DWORD)fail(err);
    }
    c->vol = 1;
    c->device = current_device;
    c->proc = proc;
    c->user = user;
    c->refs = 2;                    /* the table's and the reader's */
    pthread_mutex_init(&c->calls, NULL);
    pthread_mutex_lock(&lock);
    int slot = -1;
    for (int i = 0; i < MAXCHAN && slot < 0; i++) if (!chans[i]) slot = i;
    if (slot >= 0) { c->handle = ++next_handle; chans[slot] = c; }
    pthread_mutex_unlock(&lock);
    if (slot < 0) { close(c->fd); free(c->first); free(c); return (DWORD)fail(ERR_UNKNOWN); }
    logf_("open %s: stream %u, %s", c->url, c->handle, c->ctype == CTYPE_MP3 ? "MP3" : c->ctype == CTYPE_AAC ? "AAC" : "MP4");
    pthread_attr_t attr;
    pthread_attr_init(&attr);
    pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
    DWORD h = c->handle;
    pthread_create(&c->reader, &attr, read_stream, c);
    pthread_attr_destroy(&attr);
    error_code = ERR_OK;
    return h;
}
