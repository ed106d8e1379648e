/* Shared by the mpr.dll and kernel32 stand-ins: the drive state that the net.exe stand-in
 * (stubs/bin/net.exe) keeps in $HOME/.windows-stubs/net-use.txt, one "X:<TAB>UNC<TAB>user" line
 * each. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void netzlaufwerke_datei(char *pfad, size_t groesse)
{
    const char *home = getenv("HOME");
    snprintf(pfad, groesse, "%s/.windows-stubs/net-use.txt", home ? home : "");
}

/* Calls fund(letter, unc, kontext) for every mapped drive; stops when it returns non-zero. */
static int lies_netzlaufwerke(int (*fund)(char, const char *, void *), void *kontext)
{
    char pfad[4096], zeile[4096];
    netzlaufwerke_datei(pfad, sizeof pfad);
    FILE *f = fopen(pfad, "r");
    if (!f) return 0;
    int ergebnis = 0;
    while (!ergebnis && fgets(zeile, sizeof zeile, f)) {
        char *tab = strchr(zeile, '\t');
        if (!tab || tab - zeile != 2) continue;
        char *ende = strchr(tab + 1, '\t');
        if (!ende) ende = strchr(tab + 1, '\n');
        if (ende) *ende = 0;
        ergebnis = fund(zeile[0], tab + 1, kontext);
    }
    fclose(f);
    return ergebnis;
}
