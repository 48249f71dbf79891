/*
 * Stand-in for the Windows host: the user32, kernel32 and wininet entry points that SamlAuthWB
 * calls at run time, for Mono on Linux (mapped from src/App.config). There are no Win32 windows
 * under X11, so the window calls act on nothing. The WinINet URL cache keeps each entry as a file
 * in one folder ($WININET_CACHE_DIR, else $XDG_CACHE_HOME/wininet, else ~/.cache/wininet); the
 * file's name is the entry's name with '%' written as %25 and '/' as %2F.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t dwStructSize;
    WCHAR *lpszSourceUrlName;
    WCHAR *lpszLocalFileName;
    uint32_t CacheEntryType, dwUseCount, dwHitRate, dwSizeLow, dwSizeHigh;
    FILETIME LastModifiedTime, ExpireTime, LastAccessTime, LastSyncTime;
    void *lpHeaderInfo;
    uint32_t dwHeaderInfoSize;
    WCHAR *lpszFileExtension;
    uint32_t dwExemptDelta;
} INTERNET_CACHE_ENTRY_INFOW;

/* kernel32 */

uint64_t GetTickCount64(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_BOOTTIME, &ts);
    return (uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

static char *to_utf8(const WCHAR *w)
{
    size_t n = 0, i = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (; i < n; i++) {
        unsigned c = w[i];
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

static size_t to_utf16(const char *s, WCHAR *w)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        if (w) w[n] = (WCHAR)c;
        n++;
    }
    if (w) w[n] = 0;
    return n + 1;
}

void OutputDebugStringW(const WCHAR *text)
{
    char *s = to_utf8(text);
    fputs(s, stderr);
    fflush(stderr);
    free(s);
}

/* user32: no Win32 windows exist here */

void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
int BringWindowToTop(void *hWnd) { return 0; }
intptr_t SendMessageW(void *hWnd, uint32_t msg, intptr_t w, intptr_t l) { return 0; }
int PostMessageW(void *hWnd, uint32_t msg, intptr_t w, intptr_t l) { return 0; }
void *FindWindowExW(void *parent, void *after, const WCHAR *cls, const WCHAR *name) { return NULL; }
void *GetDlgItem(void *hDlg, int id) { return NULL; }

/* wininet: the URL cache */

static const char *cache_dir(void)
{
    static char dir[4096];
    const char *env = getenv("WININET_CACHE_DIR"), *xdg = getenv("XDG_CACHE_HOME");
    if (env && *env) snprintf(dir, sizeof dir, "%s", env);
    else if (xdg && *xdg) snprintf(dir, sizeof dir, "%s/wininet", xdg);
    else snprintf(dir, sizeof dir, "%s/.cache/wininet", getenv("HOME") ? getenv("HOME") : ".");
    return dir;
}

static void encode_name(const char *name, char *out)
{
    for (; *name; name++) {
        if (*name == '%') out += sprintf(out, "%%25");
        else if (*name == '/') out += sprintf(out, "%%2F");
        else *out++ = *name;
    }
    *out = 0;
}

static void decode_name(const char *file, char *out)
{
    for (; *file; file++) {
        if (!strncmp(file, "%25", 3)) { *out++ = '%'; file += 2; }
        else if (!strncasecmp(file, "%2F", 3)) { *out++ = '/'; file += 2; }
        else *out++ = *file;
    }
    *out = 0;
}

typedef struct { char **names; int count, next; } Enumeration;

/* Fills buffer with entry name, or says the size it needs. */
static int fill_entry(const char *name, void *buffer, uint32_t *size)
{
    char file[4096], path[8192];
    encode_name(name, file);
    snprintf(path, sizeof path, "%s/%s", cache_dir(), file);
    size_t name_len = to_utf16(name, NULL), path_len = to_utf16(path, NULL);
    uint32_t need = sizeof(INTERNET_CACHE_ENTRY_INFOW) + (name_len + path_len) * sizeof(WCHAR);
    if (!buffer || *size < need) {
        *size = need;
        return 0;
    }
    INTERNET_CACHE_ENTRY_INFOW *info = buffer;
    memset(info, 0, sizeof *info);
    info->dwStructSize = sizeof *info;
    info->lpszSourceUrlName = (WCHAR *)(info + 1);
    info->lpszLocalFileName = info->lpszSourceUrlName + name_len;
    to_utf16(name, info->lpszSourceUrlName);
    to_utf16(path, info->lpszLocalFileName);
    info->CacheEntryType = 0x00100000; /* COOKIE_CACHE_ENTRY */
    *size = need;
    return 1;
}

int FindCloseUrlCache(void *handle)
{
    Enumeration *e = handle;
    for (int i = 0; i < e->count; i++) free(e->names[i]);
    free(e->names);
    free(e);
    return 1;
}

void *FindFirstUrlCacheEntryW(const WCHAR *pattern, void *buffer, uint32_t *size)
{
    char *prefix = pattern ? to_utf8(pattern) : strdup("");
    Enumeration *e = calloc(1, sizeof *e);
    DIR *dir = opendir(cache_dir());
    struct dirent *d;
    while (dir && (d = readdir(dir))) {
        char name[4096];
        if (d->d_name[0] == '.') continue;
        decode_name(d->d_name, name);
        if (strncasecmp(name, prefix, strlen(prefix))) continue;
        e->names = realloc(e->names, sizeof(char *) * (e->count + 1));
        e->names[e->count++] = strdup(name);
    }
    if (dir) closedir(dir);
    free(prefix);
    if (e->count > 0 && fill_entry(e->names[0], buffer, size)) {
        e->next = 1;
        return e;
    }
    FindCloseUrlCache(e);
    return NULL;
}

int FindNextUrlCacheEntryW(void *handle, void *buffer, uint32_t *size)
{
    Enumeration *e = handle;
    if (!e || e->next >= e->count) {
        /* No more entries. A size of 0 would make Mono's Marshal.ReAllocHGlobal, which the
           caller runs next, throw OutOfMemoryException, so the size of an empty entry is given. */
        if (!buffer) *size = sizeof(INTERNET_CACHE_ENTRY_INFOW);
        return 0;
    }
    if (!fill_entry(e->names[e->next], buffer, size)) return 0;
    e->next++;
    return 1;
}

int DeleteUrlCacheEntryW(const WCHAR *url)
{
    char *name = to_utf8(url), file[4096], path[8192];
    encode_name(name, file);
    snprintf(path, sizeof path, "%s/%s", cache_dir(), file);
    free(name);
    return unlink(path) == 0;
}
