/* Stands in for the Win32 window functions the program imports (user32, dwmapi) on Linux, where
   Mono draws the windows on X11 and there is no Windows desktop shell. Built into
   libzenmera_win32.so by src/ZenmeRa.csproj; App.config's dllmap points the imports here. */
#include <stdint.h>
#include <stddef.h>

typedef void *HWND;

/* The extended style per (window, index). Mono keeps the style a window was created with in
   managed code, out of reach here, so a window not set through SetWindowLong reads 0. */
static struct { HWND hwnd; int32_t index, value; } longs[256];

static int slot(HWND hwnd, int32_t index, int add)
{
    for (int i = 0; i < 256; i++)
        if (longs[i].hwnd == hwnd && longs[i].index == index) return i;
    for (int i = 0; add && i < 256; i++)
        if (!longs[i].hwnd) { longs[i].hwnd = hwnd; longs[i].index = index; longs[i].value = 0; return i; }
    return -1;
}

int32_t GetWindowLong(HWND hwnd, int32_t index)
{
    int i = slot(hwnd, index, 0);
    return i < 0 ? 0 : longs[i].value;
}

/* Returns the value before, as Windows does. */
int32_t SetWindowLong(HWND hwnd, int32_t index, int32_t value)
{
    int i = slot(hwnd, index, 1);
    if (i < 0) return 0;
    int32_t before = longs[i].value;
    longs[i].value = value;
    return before;
}

/* Mono's own X11 layer places and stacks the windows; the call succeeds. */
int32_t SetWindowPos(HWND hwnd, HWND after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 1; }

/* No desktop shell (Progman, WorkerW) and no other Win32 top-level windows exist here: nothing is found,
   the shell answers no message, enumeration has nothing to visit and reparenting fails. */
HWND FindWindowW(const uint16_t *cls, const uint16_t *name) { return NULL; }
HWND FindWindowExW(HWND parent, HWND after, const uint16_t *cls, const uint16_t *name) { return NULL; }
intptr_t SendMessageTimeoutW(HWND hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam, uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    if (result) *result = 0;
    return 0;
}
int32_t EnumWindows(void *callback, intptr_t lparam) { return 1; }
HWND SetParent(HWND child, HWND parent) { return NULL; }

/* The window attributes (rounded corners, border colour) are absent: E_INVALIDARG, as on Windows
   before 11. */
int32_t DwmSetWindowAttribute(HWND hwnd, uint32_t attribute, const void *value, uint32_t size) { return (int32_t)0x80070057; }
