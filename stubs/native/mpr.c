/* Stand-in for Windows' mpr.dll, which cannot be had here: WNetGetConnectionW answers from the
 * state of the net.exe stand-in, and WNetAddConnection2W adds a drive to it as "net use" does.
 * Built as libmpr.so; Mono finds it for "mpr.dll" on LD_LIBRARY_PATH. */
#include <stdint.h>
#include <sys/stat.h>
#include "netzlaufwerke.h"

#define NO_ERROR 0
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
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

/* Writes the UTF-16 text (characters of the basic plane) as UTF-8. */
static void schreibe_utf8(FILE *f, const uint16_t *text)
{
    for (; text && *text; text++) {
        if (*text < 0x80) fputc(*text, f);
        else if (*text < 0x800) fprintf(f, "%c%c", 0xC0 | (*text >> 6), 0x80 | (*text & 0x3F));
        else fprintf(f, "%c%c%c", 0xE0 | (*text >> 12), 0x80 | ((*text >> 6) & 0x3F), 0x80 | (*text & 0x3F));
    }
}

static int belegt(char buchstabe, const char *unc, void *kontext)
{
    (void)unc;
    return (buchstabe & ~0x20) == *(char *)kontext;
}

struct netzressource { uint32_t bereich, typ, anzeigetyp, verwendung; const uint16_t *lokal, *remote, *kommentar, *anbieter; };

/* Adds "X:<TAB>UNC<TAB>user" to the net.exe stand-in's file; like it, the password is not stored. */
int WNetAddConnection2W(const struct netzressource *r, const uint16_t *kennwort, const uint16_t *benutzer, uint32_t flags)
{
    (void)kennwort; (void)flags;
    if (!r->lokal || !r->lokal[0] || r->lokal[1] != ':' || r->lokal[2]) return ERROR_BAD_DEVICE;
    if (!r->remote || r->remote[0] != '\\' || r->remote[1] != '\\' || !r->remote[2]) return ERROR_BAD_NET_NAME;
    char buchstabe = (char)(r->lokal[0] & ~0x20);
    if (lies_netzlaufwerke(belegt, &buchstabe)) return ERROR_ALREADY_ASSIGNED;
    char pfad[4096];
    netzlaufwerke_datei(pfad, sizeof pfad);
    char *trenner = strrchr(pfad, '/');
    *trenner = 0;
    mkdir(pfad, 0755);
    *trenner = '/';
    FILE *f = fopen(pfad, "a");
    if (!f) return ERROR_BAD_DEVICE;
    fprintf(f, "%c:\t", buchstabe);
    schreibe_utf8(f, r->remote);
    fputc('\t', f);
    schreibe_utf8(f, benutzer);
    fputc('\n', f);
    fclose(f);
    return NO_ERROR;
}
