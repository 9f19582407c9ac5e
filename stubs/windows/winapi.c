/*
 * Stand-in for the Windows API (setupapi, user32, shell32, gdi32, ole32, kernel32) that the host
 * calls through DllImport. These machines run the host under Mono on Linux, so Mono loads this
 * library in place of those DLLs (see stubs/app.config).
 *
 * - setupapi: the USB devices are the lines "instance id|bus description" of the stand-in bus,
 *   the file named by GARDELIX_USB_BUS (usb-bus.txt in the working directory by default); no
 *   file means no devices.
 * - user32, gdi32: there are no native windows here, so the window calls do nothing; the
 *   clipboard holds no text.
 * - kernel32: LoadLibrary finds a module file in the working directory (the program's), and
 *   GetModuleFileName gives its path; the INI calls read and write the file for real (sections and keys case-insensitive);
 *   CreateProcess starts the named program with its command line in its working
 *   directory, detached; an .exe runs under mono.
 * - shell32: the folder dialog returns the folder its own callback selects at BFFM_INITIALIZED, as
 *   if the user pressed OK; the folder that GARDELIX_FOLDER names, when set, is the one the user
 *   typed into it instead.
 */
#include <ctype.h>
#include <stdint.h>
#include <strings.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <sys/wait.h>

typedef uint16_t WCHAR;
typedef int BOOL;

static __thread uint32_t last_error;

uint32_t GetLastError(void) { return last_error; }

/* ---- setupapi ---- */

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259

typedef struct { char id[256]; char description[256]; } device;
typedef struct { int count; device devices[64]; } device_set;
typedef struct { int cbSize; uint8_t classGuid[16]; int devInst; uintptr_t reserved; } SP_DEVINFO_DATA;

void *SetupDiGetClassDevsW(void *classGuid, const WCHAR *enumerator, void *parent, uint32_t flags)
{
    device_set *set = calloc(1, sizeof(device_set));
    const char *path = getenv("GARDELIX_USB_BUS");
    FILE *f = fopen(path && *path ? path : "usb-bus.txt", "r");
    char line[600];
    while (f && set->count < 64 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *bar = strchr(line, '|');
        if (!bar)
            continue;
        *bar = 0;
        snprintf(set->devices[set->count].id, 256, "%s", line);
        snprintf(set->devices[set->count].description, 256, "%s", bar + 1);
        set->count++;
    }
    if (f)
        fclose(f);
    return set;
}

BOOL SetupDiEnumDeviceInfo(device_set *set, int index, SP_DEVINFO_DATA *data)
{
    if (index < 0 || index >= set->count) {
        last_error = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    data->devInst = index;
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set)
{
    free(set);
    return 1;
}

/* The bus-reported description, as UTF-16 with its terminator; the text is ASCII. */
BOOL SetupDiGetDevicePropertyW(device_set *set, SP_DEVINFO_DATA *data, void *key, uint32_t *type,
                               uint8_t *buffer, uint32_t size, uint32_t *required, uint32_t flags)
{
    const char *text = set->devices[data->devInst].description;
    uint32_t length = (uint32_t)(strlen(text) + 1) * 2;
    *type = 0x12; /* DEVPROP_TYPE_STRING */
    *required = length;
    if (size < length) {
        last_error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    for (uint32_t i = 0; i < length / 2; i++) {
        buffer[2 * i] = (uint8_t)text[i];
        buffer[2 * i + 1] = 0;
    }
    return 1;
}

BOOL SetupDiGetDeviceInstanceIdA(device_set *set, SP_DEVINFO_DATA *data, char *buffer, uint32_t size, uint32_t *required)
{
    const char *id = set->devices[data->devInst].id;
    *required = (uint32_t)strlen(id) + 1;
    if (!buffer || size < *required) {
        last_error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(buffer, id, *required);
    return 1;
}

/* ---- user32, gdi32, kernel32: windows and the clipboard ---- */

typedef struct { int left, top, right, bottom; } RECT;

BOOL SetForegroundWindow(void *hwnd) { return 1; }
uint32_t SetClassLongW(void *hwnd, int index, int value) { return 0; }
intptr_t SetWindowLongPtrW(void *hwnd, int index, intptr_t value) { return 0; }
intptr_t CallWindowProcW(void *proc, void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return 0; }
BOOL GetWindowRect(void *hwnd, RECT *rect) { memset(rect, 0, sizeof *rect); return 1; }
BOOL MoveWindow(void *hwnd, int x, int y, int width, int height, BOOL repaint) { return 1; }
intptr_t SendMessageW(void *hwnd, uint32_t msg, int wParam, int lParam) { return 0; }
BOOL SetWindowTextW(void *hwnd, const WCHAR *text) { return 1; }
BOOL GetIconInfo(void *icon, void *info) { return 0; }
BOOL DeleteObject(void *object) { return 1; }
BOOL OpenClipboard(void *hwnd) { return 1; }
BOOL CloseClipboard(void) { return 1; }
BOOL IsClipboardFormatAvailable(uint32_t format) { return 0; }
void *GetClipboardData(uint32_t format) { return NULL; }
void *GlobalLock(void *memory) { return memory; }
BOOL GlobalUnlock(void *memory) { return 1; }

/* ---- shell32, ole32: the folder dialog ---- */

#define BFFM_INITIALIZED 1
#define BFFM_SETSELECTIONW (0x0400 + 103)
#define MAX_PATH 260

typedef int (*browse_callback)(void *hwnd, int msg, void *lParam, void *data);
typedef struct {
    void *owner; void *root; void *displayName; const WCHAR *title;
    uint32_t flags; browse_callback callback; intptr_t lParam; int image;
} BROWSEINFOW;

static __thread BROWSEINFOW *browsing;
static __thread const WCHAR *selection;

/* The callback passes the selected path; it is the BROWSEINFO's lParam. */
BOOL PostMessageW(void *hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    if (browsing && hwnd == (void *)browsing && msg == BFFM_SETSELECTIONW && wParam == 1
        && lParam == browsing->lParam)
        selection = (const WCHAR *)browsing->lParam;
    return 1;
}

int SHGetSpecialFolderLocation(void *hwnd, int folder, void **pidl)
{
    *pidl = calloc(1, 2);
    return 0;
}

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    return n;
}

/* UTF-8 to UTF-16, characters of the basic plane. */
static WCHAR *widen(const char *text)
{
    WCHAR *wide = calloc(strlen(text) + 1, sizeof(WCHAR)), *out = wide;
    for (const unsigned char *p = (const unsigned char *)text; *p; out++) {
        if (*p < 0x80)
            *out = *p++;
        else if (*p < 0xE0)
            *out = (WCHAR)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)), p += 2;
        else
            *out = (WCHAR)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)), p += 3;
    }
    return wide;
}

/* The "item id list" returned is a copy of the selected path. */
void *SHBrowseForFolderW(BROWSEINFOW *info)
{
    WCHAR *pidl = NULL;
    const char *typed = getenv("GARDELIX_FOLDER");
    browsing = info;
    selection = NULL;
    if (info->callback)
        info->callback(info, BFFM_INITIALIZED, NULL, (void *)info->lParam);
    if (typed && *typed) {
        pidl = widen(typed);
    } else if (selection) {
        size_t bytes = (wlen(selection) + 1) * sizeof(WCHAR);
        pidl = malloc(bytes);
        memcpy(pidl, selection, bytes);
    }
    browsing = NULL;
    return pidl;
}

BOOL SHGetPathFromIDListW(const WCHAR *pidl, WCHAR *path)
{
    size_t n = wlen(pidl);
    if (n >= MAX_PATH)
        return 0;
    memcpy(path, pidl, (n + 1) * sizeof(WCHAR));
    return 1;
}

int SHCreateItemFromParsingName(const WCHAR *path, void *bindContext, void *riid, void **item)
{
    *item = NULL;
    return (int)0x80004001; /* E_NOTIMPL: no thumbnails here */
}

void CoTaskMemFree(void *memory) { free(memory); }

/* ---- kernel32: processes ---- */

typedef struct { void *process; void *thread; int processId; int threadId; } PROCESS_INFORMATION;

/* The command line less its first token, the program, split at blanks outside quotes. */
static int split_arguments(const WCHAR *commandLine, char **argv, int max)
{
    static char buffer[4096];
    size_t n = 0;
    for (size_t i = 0; commandLine[i] && n < sizeof buffer - 1; i++)
        buffer[n++] = commandLine[i] < 0x80 ? (char)commandLine[i] : '?';
    buffer[n] = 0;
    int argc = 0, quoted = 0;
    char *p = buffer, *arg = NULL;
    for (;; p++) {
        if (*p == '"') {
            quoted = !quoted;
            memmove(p, p + 1, strlen(p));
            p--;
        } else if (*p && (quoted || *p != ' ')) {
            if (!arg)
                arg = p;
        } else if (arg) {
            int end = !*p;
            *p = 0;
            if (argc < max)
                argv[argc++] = arg;
            arg = NULL;
            if (end)
                break;
        } else if (!*p) {
            break;
        }
    }
    return argc;
}

/* Mono passes the strings of CharSet.Auto as UTF-8 here; the command line is UTF-16. */
BOOL CreateProcess(const char *application, const WCHAR *commandLine, void *processAttributes,
                   void *threadAttributes, BOOL inheritHandles, uint32_t flags, void *environment,
                   const char *directory, void *startupInfo, PROCESS_INFORMATION *info)
{
    char *args[64];
    int count = split_arguments(commandLine, args, 64);
    char *argv[67];
    int argc = 0;
    size_t length = strlen(application);
    if (length > 4 && strcmp(application + length - 4, ".exe") == 0)
        argv[argc++] = "mono";
    argv[argc++] = (char *)application;
    for (int i = 1; i < count; i++)
        argv[argc++] = args[i];
    argv[argc] = NULL;

    int channel[2];
    if (pipe(channel) != 0)
        return 0;
    pid_t child = fork();
    if (child == 0) {
        setsid();
        pid_t grandchild = fork();
        if (grandchild == 0) {
            int null = open("/dev/null", O_RDWR);
            dup2(null, 0);
            dup2(null, 1);
            dup2(null, 2);
            if (directory && chdir(directory) != 0)
                _exit(127);
            execvp(argv[0], argv);
            _exit(127);
        }
        if (write(channel[1], &grandchild, sizeof grandchild) != sizeof grandchild)
            _exit(1);
        _exit(0);
    }
    close(channel[1]);
    pid_t started = -1;
    if (read(channel[0], &started, sizeof started) != sizeof started)
        started = -1;
    close(channel[0]);
    waitpid(child, NULL, 0);
    if (started <= 0)
        return 0;
    memset(info, 0, sizeof *info);
    info->processId = started;
    return 1;
}

/* ---- kernel32: INI files ---- */

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

/* The section a line opens, or NULL. */
static char *section_of(char *line)
{
    char *s = trim(line);
    char *end = strchr(s, ']');
    if (*s != '[' || !end)
        return NULL;
    *end = 0;
    return trim(s + 1);
}

int GetPrivateProfileString(const char *section, const char *key, const char *fallback, char *out, int size, const char *path)
{
    const char *value = fallback ? fallback : "";
    char line[4096], found[4096];
    int in_section = 0;
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        char copy[4096];
        strcpy(copy, line);
        char *name = section_of(copy);
        if (name) {
            in_section = strcasecmp(name, section) == 0;
            continue;
        }
        char *eq = strchr(line, '=');
        if (!in_section || !eq)
            continue;
        *eq = 0;
        if (strcasecmp(trim(line), key) == 0) {
            char *v = trim(eq + 1);
            size_t n = strlen(v);
            if (n >= 2 && v[0] == '"' && v[n - 1] == '"') {
                v[n - 1] = 0;
                v++;
            }
            snprintf(found, sizeof found, "%s", v);
            value = found;
            break;
        }
    }
    if (f)
        fclose(f);
    if (size <= 0)
        return 0;
    snprintf(out, size, "%s", value);
    return (int)strlen(out);
}

/* Sets the key (a NULL value removes it), adding the section or the key where they are missing. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    char *lines[1024];
    int count = 0, in_section = 0, section_end = -1, done = 0;
    char line[4096];
    FILE *f = fopen(path, "r");
    while (f && count < 1000 && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char copy[4096], key_part[4096];
        strcpy(copy, line);
        strcpy(key_part, line);
        char *name = section_of(copy);
        char *eq = strchr(key_part, '=');
        if (name) {
            in_section = strcasecmp(name, section) == 0;
            if (in_section)
                section_end = count + 1;
        } else if (in_section && eq && (*eq = 0, strcasecmp(trim(key_part), key) == 0) && !done) {
            done = 1;
            if (!value)
                continue;
            snprintf(line, sizeof line, "%s=%s", key, value);
        }
        if (in_section && !name && *trim(copy))
            section_end = count + 1;
        lines[count++] = strdup(line);
    }
    if (f)
        fclose(f);
    if (!done && value) {
        char entry[4096];
        snprintf(entry, sizeof entry, "%s=%s", key, value);
        if (section_end < 0) {
            char header[4096];
            snprintf(header, sizeof header, "[%s]", section);
            lines[count++] = strdup(header);
            section_end = count;
        }
        memmove(lines + section_end + 1, lines + section_end, (count - section_end) * sizeof *lines);
        lines[section_end] = strdup(entry);
        count++;
    }
    if (!(f = fopen(path, "w")))
        return 0;
    for (int i = 0; i < count; i++) {
        fprintf(f, "%s\r\n", lines[i]);
        free(lines[i]);
    }
    fclose(f);
    return 1;
}

/* ---- kernel32: modules ---- */

static char *narrow(const WCHAR *wide)
{
    char *text = malloc(wlen(wide) * 3 + 1), *out = text;
    for (; *wide; wide++) {
        if (*wide < 0x80) {
            *out++ = (char)*wide;
        } else if (*wide < 0x800) {
            *out++ = (char)(0xC0 | (*wide >> 6));
            *out++ = (char)(0x80 | (*wide & 0x3F));
        } else {
            *out++ = (char)(0xE0 | (*wide >> 12));
            *out++ = (char)(0x80 | ((*wide >> 6) & 0x3F));
            *out++ = (char)(0x80 | (*wide & 0x3F));
        }
    }
    *out = 0;
    return text;
}

/* The handle is the module's full path. */
void *LoadLibraryW(const WCHAR *name)
{
    char *file = narrow(name), *path = realpath(file, NULL);
    free(file);
    if (!path)
        last_error = 126; /* ERROR_MOD_NOT_FOUND */
    return path;
}

uint32_t GetModuleFileNameW(void *module, WCHAR *buffer, uint32_t size)
{
    const char *path = module;
    uint32_t n = 0;
    if (!module || !size)
        return 0;
    WCHAR *wide = widen(path);
    for (; wide[n] && n + 1 < size; n++)
        buffer[n] = wide[n];
    buffer[n] = 0;
    free(wide);
    return n;
}

BOOL FreeLibrary(void *module)
{
    free(module);
    return 1;
}
