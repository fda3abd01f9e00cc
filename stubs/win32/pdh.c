/* Stand-in for this machine (Linux, no Windows): the pdh functions that GpuMeter P/Invokes, and only
   those, built as libpdh.so beside the exe (Mono's name for pdh.dll). The GPU is a device, and this
   machine has none: the GPU Engine counter is there, with no instances, so the sizing call answers
   PDH_MORE_DATA for an empty array and the reading call gives 0 items. Other counters do not exist. */
#include <stdint.h>
#include <stddef.h>

#define PDH_MORE_DATA ((uint32_t)0x800007D2)
#define PDH_CSTATUS_NO_OBJECT ((uint32_t)0xC0000BB8)
#define PDH_INVALID_HANDLE ((uint32_t)0xC0000BBC)

static int query, counter; /* their addresses are the handles */

uint32_t PdhOpenQuery(const uint16_t *source, intptr_t user, void **q) { (void)source; (void)user; *q = &query; return 0; }

/* Only "\GPU Engine(...)\..." is known. */
uint32_t PdhAddEnglishCounter(void *q, const uint16_t *path, intptr_t user, void **c)
{
    static const char object[] = "\\GPU Engine(";
    int i;
    (void)user;
    *c = NULL;
    if (q != &query) return PDH_INVALID_HANDLE;
    for (i = 0; object[i]; i++)
        if (path[i] != (uint16_t)object[i]) return PDH_CSTATUS_NO_OBJECT;
    *c = &counter;
    return 0;
}

uint32_t PdhCollectQueryData(void *q) { return q == &query ? 0 : PDH_INVALID_HANDLE; }

/* No instances: nothing to size, nothing to read. */
uint32_t PdhGetFormattedCounterArray(void *c, uint32_t format, uint32_t *size, uint32_t *count, void *buffer)
{
    (void)format;
    if (c != &counter) return PDH_INVALID_HANDLE;
    *count = 0;
    if (!buffer) { *size = 0; return PDH_MORE_DATA; }
    return 0;
}

uint32_t PdhCloseQuery(void *q) { return q == &query ? 0 : PDH_INVALID_HANDLE; }
