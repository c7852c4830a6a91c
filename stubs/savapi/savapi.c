/*
 * Stand-in for the native virus-scanning engine library (libsavapi.so) that Dalrotia.SavapiNET
 * calls; the real engine cannot be had here. It holds exactly the SAVAPI_* calls that
 * NativeMethods declares. Its only signature is the standard antivirus test string; every file
 * without it is clean. A file that begins with a zip entry header is an archive: after the
 * archive-open callback, its stored entries are reported as content and searched. Options are kept
 * per instance as text. Strings cross the boundary as UTF-16, as the managed side marshals them;
 * file names are UTF-8 on disk. In place of the system's file-access filter, on-access scanning
 * watches the folder named by the environment variable SAVAPI_ONACCESS_PATH and scans each file
 * written there with the on-access instances in turn.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <poll.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

enum { OK, ERROR, INVALID_PARAMETER, NOT_INITIALIZED, BUFFER_TOO_SMALL, UNKNOWN_OPTION, READ_ONLY_OPTION,
       FILE_OPEN_ERROR, ABORTED, BUSY };
enum { CB_FILE_STATUS = 0, CB_ERROR = 3, CB_PRE_SCAN, CB_ARCHIVE_OPEN, CB_PROGRESS, CB_CONTENT, CB_SCAN_DETAILS,
       CB_ON_ACCESS, CB_APC, CB_COUNT };
enum { OPT_SCAN_PROGRESS = 16, OPT_DETECT_FIRST = 30, OPT_DESCR_FIRST = 50, OPT_CATEGORIES = 13,
       OPT_SAVAPI = 70, OPT_AVE_VERSION, OPT_VDF_VERSION, OPT_PID, OPT_EXPIRE, OPT_VDF_DATE, OPT_VDFSIGCOUNT,
       OPT_SELECTABLE_DETECT, OPT_COUNT };
enum { APC_CONTINUE, APC_STOP, APC_REPORT };
enum { OA_ALLOW, OA_DENY, OA_DELETE, OA_RENAME, OA_WIPE };

#define SIGNATURE "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*"
#define SIGNATURE_NAME "Eicar-Test-Signature"
#define ZIP_ENTRY "PK\3\4"
enum { FT_ARCHIVE = 1, FT_IN_ARCHIVE = 2, FT_REGULAR = 4 };

typedef struct { wchar16 *name; int type; uint32_t level; } file_details;
typedef struct { wchar16 *name, *type, *message, *app_flags; uint32_t removable; uint16_t strict; } malware_info;
typedef struct { int flags; int scan_answer; file_details file; malware_info malware; int warnings, info; } file_status;
typedef struct { file_details file; int category, level; int32_t code; void *options; } error_data;
typedef struct { wchar16 *file_name; uint32_t pid; char *sid; uint64_t sid_len; } on_access_result;
typedef struct { wchar16 *file_name; int stage; void *instance; } apc_data;
typedef struct { int answer; malware_info malware; uint32_t store_cache, ttl; } apc_report;
typedef struct { wchar16 *certificate, *temp_dir, *library; int scan_mode; uint32_t cache_size, dump_cache;
                 wchar16 *cache_dump; uint32_t retries, timeout; char *proxy; } apc_init;
typedef struct { uint32_t major, minor, program_type; wchar16 *engine_dir, *vdf_dir, *av_dir, *key_file; } global_init;
typedef struct { uint32_t threads, pending_time; } on_access_init;
typedef struct { int type; uint32_t version, flags; void *user_data; void *data; } callback_data;
typedef int (*callback)(callback_data *);
typedef void (*log_callback)(int level, const wchar16 *message, void *user_data);
typedef int (*instance_callback)(void *instance);

typedef struct instance {
    callback callbacks[CB_COUNT];
    char *options[OPT_COUNT];
    volatile int abort;
    int on_access;
    FILE *current;
    int has_report;
    apc_report report;
    struct instance *next;
} instance;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialized, apc_enabled, apc_mode;
static char *vdf_dir;
static log_callback log_cb;
static void *log_user_data;
static instance *instances;
static volatile int watching;
static int watch_fd;
static char *watch_dir;
static pthread_t watcher;

static const char *default_options[OPT_COUNT] = {
    [1] = "1", [2] = "104857600", [3] = "20", [4] = "150", [5] = "10000", [6] = "0", [7] = "0", [8] = "1",
    [9] = "2", [10] = "/tmp", [11] = "0", [12] = "0", [13] = "all", [14] = "1", [15] = "0", [16] = "0",
    [17] = "10", [18] = "3", [19] = "3", [20] = "0", [21] = "10", [22] = "", [23] = "0",
    [24] = "0", [25] = "0", [26] = "0", [27] = "0",
    [30] = "0", "0", "0", "0", "0", "0", "0", "0", "0", "0", "0", "0", "0",
    [50] = "advertising and spyware software", "application of dubious origin", "backdoor control software",
    "dialer", "game", "file with a hidden extension", "joke program", "file packed with an unusual runtime packer",
    "phishing", "security privacy risk", "adware", "potentially fraudulent software",
    "potentially unwanted application",
};
static const char *category_names[OPT_CATEGORIES] = {
    "ADSPY", "APPL", "BDC", "DIAL", "GAME", "HIDDENEXT", "JOKE", "PCK", "PHISH", "SPR", "ADWARE", "PFS", "PUA" };

static char *to_utf8(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Decodes n bytes of UTF-8 text (file names, zip entry names, option values) to UTF-16. */
static wchar16 *to_utf16n(const char *s, size_t n)
{
    wchar16 *out = malloc((n + 1) * sizeof(wchar16)), *p = out;
    for (size_t i = 0; i < n;) {
        unsigned char c = s[i++];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t u = extra ? c & (0x3F >> extra) : c;
        for (; extra > 0 && i < n; extra--) u = u << 6 | (s[i++] & 0x3F);
        if (u >= 0x10000) { u -= 0x10000; *p++ = 0xD800 | u >> 10; *p++ = 0xDC00 | (u & 0x3FF); }
        else *p++ = u;
    }
    *p = 0;
    return out;
}

static wchar16 *to_utf16(const char *s)
{
    return to_utf16n(s, strlen(s));
}

static wchar16 *dup16(const wchar16 *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    wchar16 *out = malloc((n + 1) * sizeof(wchar16));
    if (s) memcpy(out, s, n * sizeof(wchar16));
    out[n] = 0;
    return out;
}

static void log_message(int level, const char *message)
{
    if (!log_cb) return;
    wchar16 *text = to_utf16(message);
    log_cb(level, text, log_user_data);
    free(text);
}

static int call(instance *in, int type, void *data)
{
    callback_data cd = { type, 1, 0, NULL, data };
    return in->callbacks[type] ? in->callbacks[type](&cd) : 0;
}

static const char *option(instance *in, int id)
{
    return in->options[id] ? in->options[id] : default_options[id];
}

int SAVAPI_initialize(global_init *init, log_callback cb, void *user_data)
{
    if (!init || !init->vdf_dir) return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    free(vdf_dir);
    vdf_dir = to_utf8(init->vdf_dir);
    log_cb = cb;
    log_user_data = user_data;
    initialized = 1;
    pthread_mutex_unlock(&lock);
    char message[4200];
    snprintf(message, sizeof message, "engine initialized from %s", vdf_dir);
    log_message(1, message);
    return OK;
}

static void free_instance(instance *in)
{
    for (int i = 0; i < OPT_COUNT; i++) free(in->options[i]);
    free(in->report.malware.name);
    free(in);
}

int SAVAPI_uninitialize(void)
{
    if (!initialized) return NOT_INITIALIZED;
    if (watching) { watching = 0; pthread_join(watcher, NULL); }
    log_message(1, "engine uninitialized");
    pthread_mutex_lock(&lock);
    /* The on-access instances belong to the engine and go with it. */
    for (instance **p = &instances; *p;) {
        instance *in = *p;
        if (in->on_access) { *p = in->next; free_instance(in); } else p = &in->next;
    }
    initialized = apc_enabled = 0;
    log_cb = NULL;
    pthread_mutex_unlock(&lock);
    return OK;
}

static instance *new_instance(int on_access)
{
    instance *in = calloc(1, sizeof *in);
    in->on_access = on_access;
    pthread_mutex_lock(&lock);
    in->next = instances;
    instances = in;
    pthread_mutex_unlock(&lock);
    return in;
}

int SAVAPI_create_instance(void *init, instance **out)
{
    if (!initialized) return NOT_INITIALIZED;
    if (!out) return INVALID_PARAMETER;
    *out = new_instance(0);
    return OK;
}

int SAVAPI_release_instance(instance **in)
{
    if (!in || !*in) return INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (instance **p = &instances; *p; p = &(*p)->next)
        if (*p == *in) { *p = (*in)->next; break; }
    pthread_mutex_unlock(&lock);
    free_instance(*in);
    *in = NULL;
    return OK;
}

int SAVAPI_register_callback(instance *in, int type, callback cb)
{
    if (!in || type < 0 || type >= CB_COUNT) return INVALID_PARAMETER;
    in->callbacks[type] = cb;
    return OK;
}

int SAVAPI_unregister_callback(instance *in, int type, callback cb)
{
    if (!in || type < 0 || type >= CB_COUNT) return INVALID_PARAMETER;
    in->callbacks[type] = NULL;
    return OK;
}

int SAVAPI_send_signal(instance *in, int signal, void *data)
{
    if (!in || signal != 0) return INVALID_PARAMETER;
    in->abort = 1;
    return OK;
}

static void report_error(instance *in, wchar16 *name, int code)
{
    error_data error = { { name, FT_REGULAR, 0 }, 0, 0, code, NULL };
    call(in, CB_ERROR, &error);
}

/* Applies the on-access action that the handler chose for an infected file. */
static void on_access_action(instance *in, wchar16 *name, const char *path)
{
    char sid[32];
    snprintf(sid, sizeof sid, "%u", (unsigned)getuid());
    on_access_result result = { name, (uint32_t)getpid(), sid, strlen(sid) };
    int action = call(in, CB_ON_ACCESS, &result);
    if (action == OA_DELETE) unlink(path);
    else if (action == OA_WIPE) { truncate(path, 0); unlink(path); }
    else if (action == OA_RENAME) {
        char renamed[4200];
        snprintf(renamed, sizeof renamed, "%s.infected", path);
        rename(path, renamed);
    }
}

/* Reads the whole file in chunks, reporting progress and stopping on an abort signal. */
static int read_file(instance *in, FILE *f, char **data, long *size)
{
    fseek(f, 0, SEEK_END);
    *size = ftell(f);
    fseek(f, 0, SEEK_SET);
    *data = malloc(*size + 1);
    long done = 0;
    int progress = strcmp(option(in, OPT_SCAN_PROGRESS), "1") == 0;
    while (done < *size) {
        if (in->abort) return ABORTED;
        size_t n = fread(*data + done, 1, 4096, f);
        if (n == 0) break;
        done += n;
        if (progress) {
            int percent = (int)(done * 100 / *size);
            call(in, CB_PROGRESS, &percent);
        }
    }
    *size = done;
    return OK;
}

static int has_signature(const void *data, long size)
{
    return memmem(data, size, SIGNATURE, strlen(SIGNATURE)) != NULL;
}

static long le(const unsigned char *p, int bytes)
{
    long v = 0;
    while (bytes--) v = v << 8 | p[bytes];
    return v;
}

/* A zip archive: once the archive-open callback lets it be opened, each stored (uncompressed)
 * entry is reported through the content callback and searched; compressed entries are not unpacked. */
static int scan_zip(instance *in, file_details *archive, const unsigned char *data, long size)
{
    struct { int flags; file_details file; } open_data = { 0, *archive };
    if (call(in, CB_ARCHIVE_OPEN, &open_data)) return 0;
    int infected = 0;
    for (long at = 0; at + 30 <= size && memcmp(data + at, ZIP_ENTRY, 4) == 0;) {
        long length = le(data + at + 18, 4), name_length = le(data + at + 26, 2);
        long start = at + 30 + name_length + le(data + at + 28, 2);
        if (start + length > size) break;
        if (le(data + at + 8, 2) == 0) {
            file_details entry = { to_utf16n((const char *)data + at + 30, name_length), FT_IN_ARCHIVE, 1 };
            call(in, CB_CONTENT, &entry);
            free(entry.name);
            infected |= has_signature(data + start, length);
        }
        at = start + length;
    }
    return infected;
}

int SAVAPI_scan(instance *in, const wchar16 *file)
{
    if (!initialized) return NOT_INITIALIZED;
    if (!in || !file) return INVALID_PARAMETER;
    in->abort = 0;
    wchar16 *name = dup16(file);
    char *path = to_utf8(file);
    file_details details = { name, FT_REGULAR, 0 };
    int status = OK, infected = 0;
    char *data = NULL;
    wchar16 *malware = NULL, *type = NULL;
    FILE *f = fopen(path, "rb");
    struct stat st;
    if (!f || (fstat(fileno(f), &st) == 0 && S_ISDIR(st.st_mode))) {
        report_error(in, name, f ? EISDIR : errno);
        status = FILE_OPEN_ERROR;
        goto done;
    }
    in->current = f;
    if (call(in, CB_PRE_SCAN, &details)) goto done;

    int apc = APC_CONTINUE;
    if (apc_enabled) {
        apc_data request = { name, apc_mode == 1 ? 1 : 2, in };
        in->has_report = 0;
        apc = call(in, CB_APC, &request);
        if (apc == APC_STOP) goto done;
    }
    if (apc == APC_REPORT && in->has_report) {
        infected = in->report.answer == 2;
        if (infected) malware = dup16(in->report.malware.name);
    } else {
        long size;
        status = read_file(in, f, &data, &size);
        if (status != OK) goto done;
        if (size >= 4 && memcmp(data, ZIP_ENTRY, 4) == 0) {
            details.type = FT_ARCHIVE;
            infected = scan_zip(in, &details, (unsigned char *)data, size);
        } else infected = has_signature(data, size);
        if (infected) malware = to_utf16(SIGNATURE_NAME);
    }
    type = to_utf16(infected ? "virus" : "");
    file_status result = { 0, infected, details, { malware, type, NULL, NULL, 0, 0 }, 0, 0 };
    call(in, CB_FILE_STATUS, &result);
    call(in, CB_SCAN_DETAILS, &details);
    if (infected && in->on_access) {
        fclose(f);
        f = in->current = NULL;
        on_access_action(in, name, path);
    }
done:
    in->current = NULL;
    if (f) fclose(f);
    free(data);
    free(malware);
    free(type);
    free(name);
    free(path);
    return status;
}

static char *option_value(instance *in, int id)
{
    char buffer[256] = "";
    struct stat st;
    switch (id) {
    case OPT_SAVAPI: case OPT_AVE_VERSION: case OPT_VDF_VERSION: return strdup("1.0.0.0");
    case OPT_PID: snprintf(buffer, sizeof buffer, "%d", (int)getpid()); break;
    case OPT_EXPIRE: break; /* no licence key is read by the stand-in, so no expiry is known */
    case OPT_VDF_DATE:
        if (vdf_dir && stat(vdf_dir, &st) == 0) strftime(buffer, sizeof buffer, "%Y%m%d", gmtime(&st.st_mtime));
        break;
    case OPT_VDFSIGCOUNT: return strdup("1");
    case OPT_SELECTABLE_DETECT:
        for (int i = 0; i < OPT_CATEGORIES; i++)
            if (strcmp(option(in, OPT_DETECT_FIRST + i), "1") == 0)
                snprintf(buffer + strlen(buffer), sizeof buffer - strlen(buffer), "%s%s", *buffer ? " " : "", category_names[i]);
        break;
    default:
        if (id <= 0 || id >= OPT_COUNT || !default_options[id]) return NULL;
        return strdup(option(in, id));
    }
    return strdup(buffer);
}

int SAVAPI_get(instance *in, int id, wchar16 *value, uint32_t *size)
{
    if (!in || !size) return INVALID_PARAMETER;
    char *text = option_value(in, id);
    if (!text) return UNKNOWN_OPTION;
    wchar16 *wide = to_utf16(text);
    uint32_t needed = 1;
    while (wide[needed - 1]) needed++;
    int status = OK;
    if (!value || *size < needed) {
        *size = needed;
        status = BUFFER_TOO_SMALL;
    } else {
        memcpy(value, wide, needed * sizeof(wchar16));
    }
    free(wide);
    free(text);
    return status;
}

int SAVAPI_set(instance *in, int id, const wchar16 *value)
{
    if (!in || !value) return INVALID_PARAMETER;
    if (id <= 0 || id >= OPT_COUNT || !default_options[id]) return id >= OPT_SAVAPI && id < OPT_COUNT ? READ_ONLY_OPTION : UNKNOWN_OPTION;
    if (id >= OPT_DESCR_FIRST) return READ_ONLY_OPTION;
    free(in->options[id]);
    in->options[id] = to_utf8(value);
    return OK;
}

/* The engine reloads only once every instance that a caller owns has been released. */
int SAVAPI_reload_engine(void)
{
    if (!initialized) return NOT_INITIALIZED;
    int busy = 0;
    pthread_mutex_lock(&lock);
    for (instance *in = instances; in; in = in->next) busy |= !in->on_access;
    pthread_mutex_unlock(&lock);
    if (busy) return BUSY;
    log_message(1, "engine reloaded");
    return OK;
}

/* The on-access threads: each file closed after writing in the watched folder is scanned. */
static void *watch(void *arg)
{
    char buffer[4096], path[4200];
    int next = 0;
    while (watching) {
        struct pollfd p = { watch_fd, POLLIN, 0 };
        if (poll(&p, 1, 100) <= 0) continue;
        ssize_t n = read(watch_fd, buffer, sizeof buffer);
        for (char *e = buffer; n > 0 && e < buffer + n; e += sizeof(struct inotify_event) + ((struct inotify_event *)e)->len) {
            struct inotify_event *event = (struct inotify_event *)e;
            if (!event->len || strstr(event->name, ".infected")) continue;
            snprintf(path, sizeof path, "%s/%s", watch_dir, event->name);
            instance *in = NULL;
            pthread_mutex_lock(&lock);
            int count = 0;
            for (instance *i = instances; i; i = i->next) count += i->on_access;
            int pick = count ? next++ % count : 0;
            for (instance *i = instances; i && !in; i = i->next)
                if (i->on_access && pick-- == 0) in = i;
            pthread_mutex_unlock(&lock);
            if (!in) continue;
            wchar16 *name = to_utf16(path);
            SAVAPI_scan(in, name);
            free(name);
        }
    }
    close(watch_fd);
    free(watch_dir);
    return NULL;
}

int SAVAPI_onaccess_start(on_access_init *init, instance_callback cb)
{
    if (!initialized) return NOT_INITIALIZED;
    if (!init || !cb || init->threads == 0) return INVALID_PARAMETER;
    for (uint32_t i = 0; i < init->threads; i++)
        if (cb(new_instance(1)) != OK) return ERROR;
    const char *dir = getenv("SAVAPI_ONACCESS_PATH");
    if (dir && !watching) {
        watching = 1;
        watch_dir = strdup(dir);
        watch_fd = inotify_init1(IN_NONBLOCK);
        inotify_add_watch(watch_fd, watch_dir, IN_CLOSE_WRITE | IN_MOVED_TO);
        pthread_create(&watcher, NULL, watch, NULL);
    }
    return OK;
}

int SAVAPI_apc_initialize(apc_init *init)
{
    if (!initialized) return NOT_INITIALIZED;
    if (!init || (init->scan_mode != 1 && init->scan_mode != 2)) return INVALID_PARAMETER;
    apc_mode = init->scan_mode;
    apc_enabled = 1;
    return OK;
}

int SAVAPI_apc_set_report_info(instance *in, apc_report *report)
{
    if (!in || !report || (report->answer != 1 && report->answer != 2)) return INVALID_PARAMETER;
    free(in->report.malware.name);
    in->report = *report;
    memset(&in->report.malware, 0, sizeof in->report.malware);
    in->report.malware.name = dup16(report->malware.name);
    in->has_report = 1;
    return OK;
}

static FILE *file_of(instance *in, FILE *handle)
{
    return handle ? handle : in ? in->current : NULL;
}

int SAVAPI_fops_get_file_size(instance *in, FILE *handle, void *context, int64_t *size)
{
    struct stat st;
    FILE *f = file_of(in, handle);
    if (!f || fstat(fileno(f), &st) != 0) return -1;
    *size = st.st_size;
    return 0;
}

int SAVAPI_fops_read(instance *in, FILE *handle, void *context, void *buffer, uint64_t count, uint64_t *read)
{
    FILE *f = file_of(in, handle);
    if (!f) return -1;
    *read = fread(buffer, 1, count, f);
    return ferror(f) ? -1 : 0;
}

int SAVAPI_fops_tell(instance *in, FILE *handle, void *context, int64_t *position)
{
    FILE *f = file_of(in, handle);
    if (!f) return -1;
    *position = ftell(f);
    return *position < 0 ? -1 : 0;
}

int SAVAPI_fops_seek(instance *in, FILE *handle, void *context, int64_t offset, int origin)
{
    FILE *f = file_of(in, handle);
    return f ? fseek(f, offset, origin) : -1;
}

int SAVAPI_fops_getc(instance *in, FILE *handle, void *context)
{
    FILE *f = file_of(in, handle);
    return f ? fgetc(f) : -1;
}

int SAVAPI_fops_putc(instance *in, FILE *handle, void *context, int c)
{
    FILE *f = file_of(in, handle);
    return f ? fputc(c, f) : -1;
}

int SAVAPI_fops_flush(instance *in, FILE *handle, void *context)
{
    FILE *f = file_of(in, handle);
    return f ? fflush(f) : -1;
}
