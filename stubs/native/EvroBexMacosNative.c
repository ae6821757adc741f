/*
 * Stand-in for the macOS native library "EvroBexMacosNative" (libEvroBexMacosNative.dylib),
 * built for Linux as libEvroBexMacosNative.so. It exports the 13 entry points that
 * src/EvroBex.Core/Services/MacosNativeLib.cs imports, with the same signatures and
 * default .NET P/Invoke marshalling (bool = 4-byte int, string params = UTF-8 char*,
 * returned strings malloc'd because the marshaller frees them).
 *
 * What it does on Linux:
 *  - GetCpuUsage: the "cpu" line of /proc/stat, in nanoseconds of CPU time (all cores).
 *  - GetMemoryUsage: MemTotal and MemAvailable of /proc/meminfo, in bytes.
 *  - GetProcessTotalTicksById: utime+stime of /proc/<pid>/stat, in nanoseconds (0 if unknown).
 *    The callers divide by wall time in 100-ns units times the core count, so ns gives percent.
 *  - GetCurrentProcessUser: the name of the effective user (password database).
 *  - GetCurrentUser: the user at the "console": $SUDO_USER, else the login name of the
 *    session, else the effective user.
 *  - GetOSVersion: the Mac's version given in $MACOS_VERSION (e.g. 14.5), else the leading
 *    "major.minor[.patch]" of the kernel release (uname -r).
 *  - Tray (SetStatusIcon, AddMenuItem, ClearMenuItems, RemoveStatusIcon): kept in memory
 *    (titles, icon bytes and the callbacks) and logged to stderr; nothing is drawn. The user's
 *    clicks: when $EVROBEX_TRAY_INPUT names a file (a FIFO), each line read from it clicks the
 *    menu item of that title, and the line "double-click" double-clicks the status icon.
 *  - Screen: one screen that may be recorded; CaptureScreen returns a malloc'd JPEG of a
 *    blank (mid-grey) 640x480 image.
 */
#include <ctype.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { int64_t TotalTicks, InUseTicks, IdleTicks; } CpuUsage;
typedef struct { int64_t TotalMemory, FreeMemory; } MemoryUsage;
typedef void (*MenuAction)(void);

/* ---------- helpers ---------- */

static int64_t ticks_to_ns(uint64_t ticks)
{
    long hz = sysconf(_SC_CLK_TCK);
    if (hz <= 0) hz = 100;
    return (int64_t)(ticks / hz * 1000000000ULL + ticks % hz * 1000000000ULL / hz);
}

static char *dup_or_empty(const char *s) { return strdup(s ? s : ""); }

static char *user_name_of(uid_t uid)
{
    struct passwd *pw = getpwuid(uid);
    if (pw && pw->pw_name) return strdup(pw->pw_name);
    char buf[32];
    snprintf(buf, sizeof buf, "%u", (unsigned)uid);
    return strdup(buf);
}

static void log_msg(const char *what, const char *title)
{
    fprintf(stderr, "[EvroBexMacosNative stand-in] %s%s%s%s\n", what,
            title ? " \"" : "", title ? title : "", title ? "\"" : "");
}

/* ---------- CPU, memory, processes ---------- */

EXPORT void GetCpuUsage(CpuUsage *usage)
{
    unsigned long long v[8] = {0}; /* user nice system idle iowait irq softirq steal */
    if (!usage) return;
    memset(usage, 0, sizeof *usage);
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu",
                   &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4) return;
    /* guest/guest_nice are already part of user/nice */
    uint64_t idle = v[3] + v[4];
    uint64_t busy = v[0] + v[1] + v[2] + v[5] + v[6] + v[7];
    usage->IdleTicks = ticks_to_ns(idle);
    usage->InUseTicks = ticks_to_ns(busy);
    usage->TotalTicks = usage->IdleTicks + usage->InUseTicks;
}

EXPORT void GetMemoryUsage(MemoryUsage *usage)
{
    char line[256];
    long long total = -1, avail = -1, freek = 0, buffers = 0, cached = 0, kb;
    if (!usage) return;
    memset(usage, 0, sizeof *usage);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "MemTotal: %lld", &kb) == 1) total = kb;
        else if (sscanf(line, "MemAvailable: %lld", &kb) == 1) avail = kb;
        else if (sscanf(line, "MemFree: %lld", &kb) == 1) freek = kb;
        else if (sscanf(line, "Buffers: %lld", &kb) == 1) buffers = kb;
        else if (sscanf(line, "Cached: %lld", &kb) == 1) cached = kb;
    }
    fclose(f);
    if (total < 0) return;
    if (avail < 0) avail = freek + buffers + cached; /* kernels without MemAvailable */
    usage->TotalMemory = total * 1024;
    usage->FreeMemory = avail * 1024;
}

EXPORT int64_t GetProcessTotalTicksById(int processId)
{
    char path[64], buf[4096];
    snprintf(path, sizeof path, "/proc/%d/stat", processId);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = '\0';
    char *p = strrchr(buf, ')'); /* the command name may contain spaces and ')' */
    if (!p) return 0;
    unsigned long long utime, stime;
    /* after ")": state(3) ppid pgrp session tty_nr tpgid flags minflt cminflt majflt cmajflt utime(14) stime(15) */
    if (sscanf(p + 1, " %*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu", &utime, &stime) != 2)
        return 0;
    return ticks_to_ns(utime + stime);
}

/* ---------- users, OS ---------- */

EXPORT char *GetCurrentProcessUser(void)
{
    return user_name_of(geteuid());
}

EXPORT char *GetCurrentUser(void)
{
    const char *sudo_user = getenv("SUDO_USER");
    if (sudo_user && *sudo_user) return strdup(sudo_user);
    char name[256];
    if (getlogin_r(name, sizeof name) == 0 && *name) return strdup(name);
    return user_name_of(geteuid());
}

EXPORT char *GetOSVersion(void)
{
    const char *mac = getenv("MACOS_VERSION");
    if (mac && *mac) return dup_or_empty(mac);
    struct utsname u;
    char out[64] = "0.0";
    if (uname(&u) == 0) {
        size_t n = 0;
        int parts = 1;
        for (const char *p = u.release; n < sizeof out - 3; p++) {
            if (isdigit((unsigned char)*p)) out[n++] = *p;
            else if (*p == '.' && n > 0 && out[n - 1] != '.' && parts < 3 && isdigit((unsigned char)p[1])) {
                out[n++] = '.';
                parts++;
            } else break;
        }
        out[n] = '\0';
        if (n == 0) strcpy(out, "0.0");
        else if (parts == 1) strcat(out, ".0"); /* System.Version needs major.minor */
    }
    return dup_or_empty(out);
}

/* ---------- tray (in memory) ---------- */

#define MAX_MENU_ITEMS 64
static pthread_mutex_t tray_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { char *title; MenuAction action; int hidden; } menu[MAX_MENU_ITEMS];
static int menu_count;
static char *icon_title;
static unsigned char *icon_image;
static int icon_size;
static MenuAction icon_double_click;

static void *tray_input_loop(void *path)
{
    char line[512];
    for (;;) {
        FILE *f = fopen((const char *)path, "r");
        if (!f) return NULL;
        while (fgets(line, sizeof line, f)) {
            line[strcspn(line, "\r\n")] = '\0';
            MenuAction action = NULL;
            pthread_mutex_lock(&tray_lock);
            if (strcmp(line, "double-click") == 0) action = icon_double_click;
            for (int i = 0; !action && i < menu_count; i++)
                if (strcmp(menu[i].title, line) == 0) action = menu[i].action;
            pthread_mutex_unlock(&tray_lock);
            log_msg(action ? "click" : "click: no such item", line);
            if (action) action();
        }
        fclose(f);
    }
}

static void start_tray_input(void)
{
    static int started;
    const char *path = getenv("EVROBEX_TRAY_INPUT");
    pthread_t thread;
    if (started || !path || !*path) return;
    started = 1;
    if (pthread_create(&thread, NULL, tray_input_loop, strdup(path)) == 0) pthread_detach(thread);
}

EXPORT void AddMenuItem(const char *title, MenuAction func, int hidden)
{
    pthread_mutex_lock(&tray_lock);
    if (menu_count < MAX_MENU_ITEMS) {
        menu[menu_count].title = dup_or_empty(title);
        menu[menu_count].action = func;
        menu[menu_count].hidden = hidden != 0;
        menu_count++;
        log_msg(hidden ? "AddMenuItem (hidden)" : "AddMenuItem", title);
    } else {
        log_msg("AddMenuItem: menu full, dropped", title);
    }
    pthread_mutex_unlock(&tray_lock);
}

EXPORT void ClearMenuItems(void)
{
    pthread_mutex_lock(&tray_lock);
    for (int i = 0; i < menu_count; i++) free(menu[i].title);
    memset(menu, 0, sizeof menu);
    menu_count = 0;
    log_msg("ClearMenuItems", NULL);
    pthread_mutex_unlock(&tray_lock);
}

EXPORT void SetStatusIcon(const char *title, const unsigned char *img, int imgSize, MenuAction doubleClickAction)
{
    pthread_mutex_lock(&tray_lock);
    free(icon_title);
    free(icon_image);
    icon_title = dup_or_empty(title);
    icon_image = NULL;
    icon_size = 0;
    if (img && imgSize > 0 && (icon_image = malloc(imgSize))) {
        memcpy(icon_image, img, imgSize);
        icon_size = imgSize;
    }
    icon_double_click = doubleClickAction;
    fprintf(stderr, "[EvroBexMacosNative stand-in] SetStatusIcon \"%s\" (%d image bytes%s)\n",
            icon_title, icon_size, doubleClickAction ? ", double-click action" : "");
    pthread_mutex_unlock(&tray_lock);
    start_tray_input();
}

EXPORT void RemoveStatusIcon(void)
{
    pthread_mutex_lock(&tray_lock);
    free(icon_title);
    free(icon_image);
    icon_title = NULL;
    icon_image = NULL;
    icon_size = 0;
    icon_double_click = NULL;
    log_msg("RemoveStatusIcon", NULL);
    pthread_mutex_unlock(&tray_lock);
}

/* ---------- screen ---------- */

#define SCREEN_WIDTH 640
#define SCREEN_HEIGHT 480

EXPORT int GetScreenCount(void) { return 1; }

EXPORT int CanRecordScreen(void) { return 1; }

/*
 * A baseline greyscale JPEG where every 8x8 block has DC difference 0 and no AC
 * coefficients: the whole picture is level 128. One Huffman code of one bit ("0")
 * per table, so each block is two 0 bits.
 */
EXPORT void *CaptureScreen(int *length, int *width, int *height)
{
    static const unsigned char head[] = {
        0xFF, 0xD8,                                                 /* SOI */
        0xFF, 0xE0, 0x00, 0x10, 'J', 'F', 'I', 'F', 0, 1, 1, 0, 0, 1, 0, 1, 0, 0, /* APP0 */
    };
    int w = SCREEN_WIDTH, h = SCREEN_HEIGHT;
    int blocks = ((w + 7) / 8) * ((h + 7) / 8);
    int scan_bytes = (2 * blocks + 7) / 8;
    int size = sizeof head + 69 /* DQT */ + 13 /* SOF0 */ + 44 /* DHT */ + 10 /* SOS */ + scan_bytes + 2;
    unsigned char *b = malloc(size), *p = b;
    if (length) *length = 0;
    if (width) *width = 0;
    if (height) *height = 0;
    if (!b) return NULL;

    memcpy(p, head, sizeof head); p += sizeof head;
    *p++ = 0xFF; *p++ = 0xDB; *p++ = 0; *p++ = 67; *p++ = 0;          /* DQT table 0 */
    memset(p, 1, 64); p += 64;
    unsigned char sof[] = { 0xFF, 0xC0, 0, 11, 8, h >> 8, h & 0xFF, w >> 8, w & 0xFF, 1, 1, 0x11, 0 };
    memcpy(p, sof, sizeof sof); p += sizeof sof;
    for (int cls = 0; cls < 2; cls++) {                                /* DHT: DC 0, AC 0 */
        *p++ = 0xFF; *p++ = 0xC4; *p++ = 0; *p++ = 20;
        *p++ = (unsigned char)(cls << 4);
        *p++ = 1;                                                      /* one code of length 1 */
        memset(p, 0, 15); p += 15;
        *p++ = 0;                                                      /* DC: size 0; AC: EOB */
    }
    unsigned char sos[] = { 0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0 };
    memcpy(p, sos, sizeof sos); p += sizeof sos;
    memset(p, 0, scan_bytes);
    int used_bits = (2 * blocks) % 8;
    if (used_bits) p[scan_bytes - 1] = (unsigned char)(0xFF >> used_bits); /* pad with 1 bits */
    p += scan_bytes;
    *p++ = 0xFF; *p++ = 0xD9;                                          /* EOI */

    if (length) *length = (int)(p - b);
    if (width) *width = w;
    if (height) *height = h;
    return b;
}
