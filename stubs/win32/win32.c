/*
 * Stand-in for Windows' user32.dll and kernel32.dll, for running ObriMex.Timers under Mono on
 * Linux. Built twice from this one file, as libuser32.so and libkernel32.so, which Mono loads for
 * "user32.dll" and "kernel32.dll" when their folder is on LD_LIBRARY_PATH. It holds only the
 * functions that Interop.NativeMethods calls.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

/* Milliseconds since an arbitrary fixed point, wrapping as Windows' tick count does. */
int GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (int)(uint32_t)((uint64_t)now.tv_sec * 1000u + (uint64_t)now.tv_nsec / 1000000u);
}

static pthread_mutex_t display_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

/* The tick count of the last input on the X display named by DISPLAY. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    int event_base, error_base, found = 0;
    XScreenSaverInfo *saver;

    pthread_mutex_lock(&display_lock);
    if (display == NULL)
        display = XOpenDisplay(NULL);
    if (display != NULL && XScreenSaverQueryExtension(display, &event_base, &error_base)
        && (saver = XScreenSaverAllocInfo()) != NULL) {
        if (XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver)) {
            info->dwTime = (uint32_t)GetTickCount() - (uint32_t)saver->idle;
            found = 1;
        }
        XFree(saver);
    }
    pthread_mutex_unlock(&display_lock);
    return found;
}

/* Writes a UTF-16 string to standard error as UTF-8. */
static void put_utf16(const uint16_t *s)
{
    for (; s != NULL && *s != 0; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (int)(c >> 6), stderr);
            fputc(0x80 | (int)(c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (int)(c >> 12), stderr);
            fputc(0x80 | (int)((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (int)(c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (int)(c >> 18), stderr);
            fputc(0x80 | (int)((c >> 12) & 0x3F), stderr);
            fputc(0x80 | (int)((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (int)(c & 0x3F), stderr);
        }
    }
}

/* A message box with one OK button: prints "caption: text" and answers as if OK was pressed. */
int MessageBox(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner;
    (void)type;
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
