/* Stand-in for Windows' user32 (the screens and the input device) on any OS but Windows.
 * The build compiles it into the output folder of every program and test that loads Core, as
 * user32.dll.so, the name .NET looks for on Linux for "user32.dll". Win32 layouts, fixed-width types.
 * Screens come from USER32_STANDIN_MONITORS, e.g. "1920x1080,1280x1024", side by side from x=0,
 * the first primary; unset: one 1920x1080. SendInput writes one line a structure to stderr. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor; RECT rcWork; uint32_t dwFlags; } MONITORINFO;
typedef int32_t (*MONITORENUMPROC)(intptr_t monitor, intptr_t hdc, RECT *rect, intptr_t data);
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

#define MAX_MONITORS 16

static int read_monitors(RECT *out)
{
    const char *spec = getenv("USER32_STANDIN_MONITORS");
    int n = 0, x = 0, w, h, used;
    if (spec == NULL || *spec == '\0')
        spec = "1920x1080";
    while (n < MAX_MONITORS && sscanf(spec, "%dx%d%n", &w, &h, &used) == 2) {
        out[n++] = (RECT){ x, 0, x + w, h };
        x += w;
        spec += used;
        if (*spec++ != ',')
            break;
    }
    return n;
}

/* Handles are the screen's index plus one. */
int32_t EnumDisplayMonitors(intptr_t hdc, const RECT *clip, MONITORENUMPROC callback, intptr_t data)
{
    RECT monitors[MAX_MONITORS];
    int n = read_monitors(monitors);
    (void)clip;
    for (int i = 0; i < n; i++)
        if (!callback(i + 1, hdc, &monitors[i], data))
            break;
    return 1;
}

int32_t GetMonitorInfoW(intptr_t monitor, MONITORINFO *info)
{
    RECT monitors[MAX_MONITORS];
    int n = read_monitors(monitors);
    if (monitor < 1 || monitor > n)
        return 0;
    info->rcMonitor = info->rcWork = monitors[monitor - 1];
    info->dwFlags = monitor == 1 ? 1 : 0; /* MONITORINFOF_PRIMARY */
    return 1;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * (size_t)size);
        if (in->type == 0)
            fprintf(stderr, "SendInput mouse dx=%d dy=%d data=%d flags=0x%x\n",
                    in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else
            fprintf(stderr, "SendInput key vk=%u flags=0x%x\n", in->u.ki.wVk, in->u.ki.dwFlags);
    }
    fflush(stderr);
    return count;
}
