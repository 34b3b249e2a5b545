/* Stand-in for the host display program's window, behind User32.dll's SendMessage and FindWindow: a small
   library that the plug-in's ThanksBLL.dll.config maps User32.dll to, for Mono. For each window handle it prints
   the text that WM_COPYDATA sets (type 1: the thanks and answers) whenever that text changes, the settings that
   confirm sends (101 number, 102 text, 103 colour) and the random colours (203), one line each:
   "<hwnd> <type>: <text>", with line breaks written as \n. lpData is read as UTF-16, or as narrow text after
   WM_OPENASCII until WM_CLOSEASCII. Lines go to standard output, or to the file that HOSTSTUB_LOG names. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WM_COPYDATA 0x004A
#define WM_OPENASCII (0x0400 + 5)
#define WM_CLOSEASCII (0x0400 + 6)

#pragma pack(push, 1)
typedef struct {
    intptr_t dwData;
    int cbData;
    void *lpData;
} COPYDATASTRUCT;
#pragma pack(pop)

typedef struct {
    int hwnd;
    int ascii;
    char *text;
} Window;

static Window windows[64];
static int windowCount;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static Window *window(int hwnd) {
    for (int i = 0; i < windowCount; i++)
        if (windows[i].hwnd == hwnd)
            return &windows[i];
    Window *w = &windows[windowCount < 63 ? windowCount++ : 63];
    w->hwnd = hwnd;
    return w;
}

/* UTF-16 to UTF-8 */
static char *narrow(const uint16_t *s) {
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static void print(int hwnd, int type, const char *text) {
    const char *path = getenv("HOSTSTUB_LOG");
    FILE *out = path ? fopen(path, "a") : stdout;
    if (!out)
        return;
    fprintf(out, "%d %d: ", hwnd, type);
    for (const char *c = text; *c; c++) {
        if (*c == '\n')
            fputs("\\n", out);
        else if (*c != '\r')
            fputc(*c, out);
    }
    fputc('\n', out);
    if (path)
        fclose(out);
    else
        fflush(out);
}

int SendMessage(int hwnd, int msg, int wParam, COPYDATASTRUCT *data) {
    (void)wParam;
    pthread_mutex_lock(&lock);
    Window *w = window(hwnd);
    if (msg == WM_OPENASCII) {
        w->ascii = 1;
    } else if (msg == WM_CLOSEASCII) {
        w->ascii = 0;
    } else if (msg == WM_COPYDATA && data && data->lpData) {
        int type = (int)data->dwData;
        char *text = w->ascii ? strdup(data->lpData) : narrow(data->lpData);
        if (type == 1 && !(w->text && strcmp(w->text, text) == 0)) {
            print(hwnd, type, text);
            free(w->text);
            w->text = text;
            text = NULL;
        } else if (type == 101 || type == 102 || type == 103 || type == 203) {
            print(hwnd, type, text);
        }
        free(text);
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* No other window of the host is open here. */
int FindWindow(const char *className, const char *windowName) {
    (void)className;
    (void)windowName;
    return 0;
}
