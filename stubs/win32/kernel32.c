/* Stand-in for this machine (Linux, no Windows): the kernel32 functions that Chatkie P/Invokes, and
   only those, built as libkernel32.so beside the exe. OpenProcess, CloseHandle, GetProcessTimes,
   K32GetProcessMemoryInfo, GetSystemTimes and QueryFullProcessImageName read /proc, so health samples
   are computed from this machine's real figures and a window's program is the real one; the others
   answer as Windows does when it has nothing to give. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>
#include "utf16.h"

typedef int BOOL;
typedef int64_t FILETIME; /* 100 ns units */

/* Ticks (USER_HZ) to 100 ns units. */
static int64_t ticks(unsigned long long t) { return (int64_t)(t * 10000000ULL / (unsigned long long)sysconf(_SC_CLK_TCK)); }

/* A process handle is its pid. */
static int pid_of(void *h) { return (int)(intptr_t)h; }

void *LoadLibrary(const uint16_t *path) { (void)path; return NULL; }

/* Leaves the caller's zeroed STARTUPINFO as it is: no STARTF_USESHOWWINDOW, so not started minimized. */
void GetStartupInfo(void *si) { (void)si; }

void *OpenProcess(uint32_t rights, BOOL inherit, uint32_t pid)
{
    char p[64];
    (void)rights; (void)inherit;
    snprintf(p, sizeof p, "/proc/%u/stat", pid);
    return pid > 0 && access(p, R_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL CloseHandle(void *h) { return h != NULL; }

/* The program's path from /proc/<pid>/exe; *size is the room in characters, then the path's length. */
BOOL QueryFullProcessImageName(void *h, int flags, uint16_t *name, int *size)
{
    char p[64], path[4096];
    uint16_t wide[4096];
    ssize_t n;
    int m;
    (void)flags;
    snprintf(p, sizeof p, "/proc/%d/exe", pid_of(h));
    if ((n = readlink(p, path, sizeof path)) <= 0) return 0;
    m = utf16((const unsigned char *)path, (size_t)n, wide, 4096);
    if (m >= *size) return 0;
    memcpy(name, wide, (m + 1) * sizeof(uint16_t));
    *size = m;
    return 1;
}

void *CreateEvent(void *attr, BOOL manual, BOOL initial, const char *name) { (void)attr; (void)manual; (void)initial; (void)name; return NULL; }

uint32_t WaitForSingleObject(void *h, uint32_t ms) { (void)h; (void)ms; return 0xFFFFFFFFu; /* WAIT_FAILED */ }

/* Fields 10, 12 (minflt, majflt), 14, 15 (utime, stime) and 22 (starttime) of /proc/<pid>/stat. */
static int stat_of(int pid, unsigned long long *minflt, unsigned long long *majflt,
                   unsigned long long *utime, unsigned long long *stime, unsigned long long *start)
{
    char p[64], buf[1024], *s;
    FILE *f;
    size_t n;
    snprintf(p, sizeof p, "/proc/%d/stat", pid);
    if (!(f = fopen(p, "r"))) return 0;
    n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    /* The command name may hold spaces and parentheses: the fields start after the last ')'. */
    if (!(s = strrchr(buf, ')'))) return 0;
    return sscanf(s + 2, "%*c %*d %*d %*d %*d %*d %*u %llu %*u %llu %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                  minflt, majflt, utime, stime, start) == 5;
}

/* Boot time as a FILETIME (from 1601-01-01). */
static int64_t boot_time(void)
{
    char line[256];
    unsigned long long bt = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "btime %llu", &bt) == 1) break;
    fclose(f);
    return ((int64_t)bt + 11644473600LL) * 10000000LL;
}

BOOL GetProcessTimes(void *h, FILETIME *created, FILETIME *exited, FILETIME *kernel, FILETIME *user)
{
    unsigned long long minflt, majflt, ut, st, start;
    if (!stat_of(pid_of(h), &minflt, &majflt, &ut, &st, &start)) return 0;
    *created = boot_time() + ticks(start);
    *exited = 0;
    *kernel = ticks(st);
    *user = ticks(ut);
    return 1;
}

typedef struct
{
    uint32_t cb, PageFaultCount;
    size_t PeakWorkingSetSize, WorkingSetSize;
    size_t QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage;
    size_t QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage;
    size_t PagefileUsage, PeakPagefileUsage;
    size_t PrivateUsage;
} PROCESS_MEMORY_COUNTERS_EX;

/* Working set from VmRSS/VmHWM; private bytes from RssAnon + VmSwap (/proc/<pid>/status, in kB). */
BOOL K32GetProcessMemoryInfo(void *h, PROCESS_MEMORY_COUNTERS_EX *m, uint32_t cb)
{
    char p[64], line[256];
    unsigned long long v, rss = 0, hwm = 0, anon = 0, swap = 0, minflt, majflt, ut, st, start;
    FILE *f;
    if (cb < sizeof(uint32_t) * 2 + sizeof(size_t) * 9) return 0;
    if (!stat_of(pid_of(h), &minflt, &majflt, &ut, &st, &start)) return 0;
    snprintf(p, sizeof p, "/proc/%d/status", pid_of(h));
    if (!(f = fopen(p, "r"))) return 0;
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "VmRSS: %llu", &v) == 1) rss = v;
        else if (sscanf(line, "VmHWM: %llu", &v) == 1) hwm = v;
        else if (sscanf(line, "RssAnon: %llu", &v) == 1) anon = v;
        else if (sscanf(line, "VmSwap: %llu", &v) == 1) swap = v;
    }
    fclose(f);
    memset((char *)m + sizeof(uint32_t), 0, cb - sizeof(uint32_t));
    m->PageFaultCount = (uint32_t)(minflt + majflt);
    m->WorkingSetSize = rss * 1024;
    m->PeakWorkingSetSize = hwm * 1024;
    m->PrivateUsage = m->PagefileUsage = m->PeakPagefileUsage = (anon + swap) * 1024;
    return 1;
}

/* As on Windows, kernel time includes idle time. */
BOOL GetSystemTimes(FILETIME *idle, FILETIME *kernel, FILETIME *user)
{
    unsigned long long us = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0;
    FILE *f = fopen("/proc/stat", "r");
    int n;
    if (!f) return 0;
    n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n < 4) return 0;
    *idle = ticks(id + io);
    *kernel = ticks(sy + irq + sirq + id + io);
    *user = ticks(us + ni);
    return 1;
}
