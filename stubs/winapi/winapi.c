/* Stand-ins for the Windows API that the plug-in calls, in a small library that the plug-in's ThanksBLL.dll.config
   maps User32.dll and wininet.dll to, for Mono.

   The host display program's window, behind User32.dll's SendMessage and FindWindow. For each window handle it prints
   the text that WM_COPYDATA sets (type 1: the thanks and answers) whenever that text changes, the settings that
   confirm sends (101 number, 102 text, 103 colour) and the random colours (203), one line each:
   "<hwnd> <type>: <text>", with line breaks written as \n. lpData is read as UTF-16, or as narrow text after
   WM_OPENASCII until WM_CLOSEASCII. Lines go to standard output, or to the file that HOSTSTUB_LOG names.

   The cookies of the host's built-in browser, behind wininet.dll's InternetGetCookieEx: a plain stand-in for a
   signed-in browser. It answers from a cookie file that a run or a test writes, one line per site:
   "<address> <cookie>", where the address is a host name (or a URL) whose host and sub-domains it covers. The file
   is the one HOSTSTUB_COOKIES names, else cookies.txt in the current folder; no line for a site: not signed in. */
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

/* UTF-8 to UTF-16; returns the number of units, writing them only when out is given */
static size_t widen(const char *s, uint16_t *out) {
    size_t n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) {
                out[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (out)
                out[n] = (uint16_t)c;
            n++;
        }
    }
    return n;
}

/* The host of an address, lower-cased: what stands after "://" and before the port or path */
static void hostOf(const char *address, char *host, size_t size) {
    const char *start = strstr(address, "://");
    start = start ? start + 3 : address;
    size_t n = strcspn(start, ":/ \t\r\n");
    if (n >= size)
        n = size - 1;
    for (size_t i = 0; i < n; i++)
        host[i] = (char)(start[i] >= 'A' && start[i] <= 'Z' ? start[i] + 32 : start[i]);
    host[n] = 0;
}

int InternetGetCookieEx(const uint16_t *url, const uint16_t *cookieName, uint16_t *cookieData, int *size, int flags, void *reserved) {
    (void)cookieName;
    (void)flags;
    (void)reserved;
    const char *path = getenv("HOSTSTUB_COOKIES");
    FILE *file = fopen(path ? path : "cookies.txt", "r");
    if (!file)
        return 0;
    char *address = narrow(url), host[256], line[4096], *cookie = NULL;
    hostOf(address, host, sizeof host);
    free(address);
    while (!cookie && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *space = strchr(line, ' '), site[256];
        if (!space)
            continue;
        *space = 0;
        hostOf(line, site, sizeof site);
        size_t h = strlen(host), s = strlen(site);
        if (s > 0 && (strcmp(host, site) == 0 || (h > s && host[h - s - 1] == '.' && strcmp(host + h - s, site) == 0)))
            cookie = space + 1;
    }
    fclose(file);
    if (!cookie)
        return 0;
    int needed = (int)widen(cookie, NULL) + 1;
    if (!cookieData || *size < needed) {
        *size = needed;
        return cookieData ? 0 : 1;
    }
    cookieData[widen(cookie, cookieData)] = 0;
    *size = needed;
    return 1;
}

/* No other window of the host is open here. */
int FindWindow(const char *className, const char *windowName) {
    (void)className;
    (void)windowName;
    return 0;
}
