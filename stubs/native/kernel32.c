/* Stand-in for GetLogicalDrives of Windows' kernel32, which cannot be had here: drive C: plus the
 * drives mapped through the net.exe stand-in. Mono resolves "kernel32.dll" in the process itself,
 * so the start script loads libkernel32.so with LD_PRELOAD. */
#include <stdint.h>
#include "netzlaufwerke.h"

static int fund(char buchstabe, const char *unc, void *kontext)
{
    (void)unc;
    char gross = buchstabe & ~0x20;
    if (gross >= 'A' && gross <= 'Z') *(uint32_t *)kontext |= 1u << (gross - 'A');
    return 0;
}

uint32_t GetLogicalDrives(void)
{
    uint32_t maske = 1u << ('C' - 'A');
    lies_netzlaufwerke(fund, &maske);
    return maske;
}
