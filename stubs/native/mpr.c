/* Stand-in for Windows' mpr.dll, which cannot be had here: WNetGetConnectionW answers from the
 * state of the net.exe stand-in. Built as libmpr.so; Mono finds it for "mpr.dll" on
 * LD_LIBRARY_PATH. */
#include <stdint.h>
#include "netzlaufwerke.h"

#define NO_ERROR 0
#define ERROR_MORE_DATA 234
#define ERROR_BAD_DEVICE 1200
#define ERROR_NOT_CONNECTED 2250

struct suche { char buchstabe; uint16_t *ziel; int *laenge; int rc; };

/* Copies the UTF-8 text as UTF-16 (characters of the basic plane). */
static int kopiere(struct suche *s, const char *unc)
{
    uint16_t puffer[4096];
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)unc; *p && n < 4095; n++) {
        if (*p < 0x80) puffer[n] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { puffer[n] = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else if (p[1] && p[2]) { puffer[n] = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        else break;
    }
    if (n + 1 > *s->laenge) { *s->laenge = n + 1; return ERROR_MORE_DATA; }
    memcpy(s->ziel, puffer, n * sizeof(uint16_t));
    s->ziel[n] = 0;
    return NO_ERROR;
}

static int fund(char buchstabe, const char *unc, void *kontext)
{
    struct suche *s = kontext;
    if ((buchstabe & ~0x20) != s->buchstabe) return 0;
    s->rc = kopiere(s, unc);
    return 1;
}

int WNetGetConnectionW(const uint16_t *lokal, uint16_t *ziel, int *laenge)
{
    if (!lokal || !lokal[0] || lokal[1] != ':' || lokal[2]) return ERROR_BAD_DEVICE;
    struct suche s = { (char)(lokal[0] & ~0x20), ziel, laenge, ERROR_NOT_CONNECTED };
    lies_netzlaufwerke(fund, &s);
    return s.rc;
}
