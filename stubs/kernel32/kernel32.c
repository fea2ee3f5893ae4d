/* Stand-in for Windows' kernel32 performance counter, built by the build as kernel32.dll.so in each
 * output folder so that DllImport("kernel32.dll") resolves on Linux: a nanosecond monotonic clock. */
#include <stdint.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;
    if (clock_gettime(CLOCK_MONOTONIC, &now) != 0) return 0;
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
