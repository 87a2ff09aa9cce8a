/* Stand-in for the NVDA screen reader's controller client (nvdaControllerClient64.dll).
 * Built as libnvdaControllerClient64.so beside RadioGo.exe, where Mono looks for it.
 * It answers that NVDA is running and writes each text it is given to speak as one line
 * of the log file named by NVDA_LOG (default: nvda-speech.log in the current folder). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static void put_utf8(FILE *f, uint32_t c)
{
    if (c < 0x80) fputc((int)c, f);
    else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
    else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
}

int nvdaController_testIfRunning(void) { return 0; }

int nvdaController_cancelSpeech(void) { return 0; }

/* The text arrives as UTF-16 (CharSet.Unicode); line breaks become spaces. */
int nvdaController_speakText(const uint16_t *text)
{
    const char *path = getenv("NVDA_LOG");
    FILE *f = fopen(path && *path ? path : "nvda-speech.log", "a");
    if (!f) return 1;
    for (const uint16_t *p = text; p && *p; p++) {
        uint32_t c = *p;
        if (c >= 0xD800 && c < 0xDC00 && p[1] >= 0xDC00 && p[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (p[1] - 0xDC00); p++; }
        put_utf8(f, c == '\r' || c == '\n' ? ' ' : c);
    }
    fputc('\n', f);
    fclose(f);
    return 0;
}
