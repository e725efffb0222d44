/*
 * Stand-in for the two Windows Kernel32.dll functions that ThreadAffinity
 * (src/HighResolutionClock.cs) calls through DllImport("Kernel32.dll"):
 * GetCurrentThread and SetThreadAffinityMask. Built as libKernel32.dll.so,
 * one of the names .NET probes on Linux for "Kernel32.dll".
 *
 * Only the calling thread can be changed (pid 0 for sched_*affinity), and
 * masks cover the first 32 CPUs (bit i = CPU i). As on Windows, 0 means failure;
 * handle and masks are pointer-sized, as HANDLE and DWORD_PTR are there.
 */
#define _GNU_SOURCE
#include <sched.h>
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define CURRENT_THREAD_PSEUDO_HANDLE (-2) /* Windows: (HANDLE)-2 */

EXPORT intptr_t GetCurrentThread(void)
{
    return CURRENT_THREAD_PSEUDO_HANDLE;
}

EXPORT uintptr_t SetThreadAffinityMask(intptr_t hThread, uintptr_t dwThreadAffinityMask)
{
    unsigned int mask = (unsigned int)dwThreadAffinityMask;
    unsigned int old = 0;
    cpu_set_t oldSet, newSet;
    int i;

    if (hThread != CURRENT_THREAD_PSEUDO_HANDLE || mask == 0)
        return 0;
    if (sched_getaffinity(0, sizeof oldSet, &oldSet) != 0)
        return 0;

    CPU_ZERO(&newSet);
    for (i = 0; i < 32; i++) {
        if (mask & (1u << i))
            CPU_SET(i, &newSet);
        if (CPU_ISSET(i, &oldSet))
            old |= 1u << i;
    }

    /* Fails with EINVAL when the mask selects no CPU the thread may use. */
    if (sched_setaffinity(0, sizeof newSet, &newSet) != 0)
        return 0;
    return old;
}
