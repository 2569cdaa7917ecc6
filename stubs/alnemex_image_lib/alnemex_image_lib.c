/*
 * Stand-in for alnemex_image_lib, the native USN-journal / VSS / SQL-image engine that BraleLix
 * calls through DllImport. The engine itself can't be had; this plain library does file work only:
 *  - a backup stream reads the whole file (no journal: every version carries the file's bytes),
 *    compresses it as asked (zstd or lz4 from Debian's packages) into a self-describing binary,
 *    and writes a text metadata file to the path given at termination;
 *  - a restore finds the binary of that chain and version in the directory given and gives back
 *    the original bytes, checked against the hash kept in the metadata;
 *  - hashes are XXH3-128 / XXH64 / XXH32 from libxxhash; BLAKE3 and MEOW, not served here,
 *    are hashed with XXH3-128 as well;
 *  - there is no SQL Server and no VSS writer here: SQL backups and VSS restores are refused;
 *  - the extension search of the imaging side walks the folder given with the file API.
 * The leading fields of each handle are read by the managed side (see BraleLix/src/Views.cs
 * and NativeTypes.cs beside this file); keep them in step.
 */
#include <dirent.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <lz4.h>
#include <xxhash.h>
#include <zstd.h>

#define EXPORT __attribute__((visibility("default")))

enum { COMP_NONE = 0, COMP_LZ4 = 1, COMP_ZSTD = 2 };
enum { HASH_BLAKE3 = 0, HASH_MEOW = 1, HASH_XXH128 = 2, HASH_XXH64 = 3, HASH_XXH32 = 4, HASH_NONE = 5 };
enum { SE_NONE = 0, SE_IO = 2, SE_COMPRESSION = 3, SE_INVALID_ITERATION = 4, SE_MEMORY = 5, SE_INTERNAL = 7 };
#define R_COULDNT_OPEN_FILE 1073741840ULL
#define R_DATABASE_NOT_FOUND 1073741841ULL
#define VSS_NO_SQL_WRITER_IN_SYSTEM 1

#define CHUNK (1u << 20)
static const char BIN_MAGIC[8] = {'A', 'L', 'N', 'X', 'B', 'I', 'N', '1'};
#define META_MAGIC "alnemex-metadata 1"

/* ---- library state, log, leak count ---- */

static char *log_path;
static long live_objects;
static bool journals_ready;
static bool debug_flags[3];

static void log_line(const char *fmt, ...)
{
    FILE *f = log_path ? fopen(log_path, "a") : NULL;
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    vfprintf(f, fmt, ap);
    va_end(ap);
    fputc('\n', f);
    fclose(f);
}

static char *dup_str(const char *s) { return s ? strdup(s) : NULL; }

EXPORT void init_alnemex_usn_library(const char *path)
{
    free(log_path);
    log_path = dup_str(path);
    log_line("alnemex_image_lib stand-in initialised");
}

/* The imaging side's initialiser: the same log. */
EXPORT void init_alnemex_image_libray(const char *path) { init_alnemex_usn_library(path); }

EXPORT int alnemex_library_check_leaks(void) { return (int)live_objects; }
EXPORT void push_leak_context(void) {}
EXPORT void pop_leak_context(void) {}
EXPORT void alnemex_debug_enable_restore_write_contiunity(void) { debug_flags[0] = true; }
EXPORT void alnemex_debug_disable_restore_write_contiunity(void) { debug_flags[0] = false; }
EXPORT void alnemex_debug_enable_emit_change_extents_with_flags(void) { debug_flags[1] = true; }
EXPORT void alnemex_debug_disable_emit_change_extents_with_flags(void) { debug_flags[1] = false; }
EXPORT void alnemex_debug_enable_change_analyzer_for_various_scenarios(void) { debug_flags[2] = true; }
EXPORT void alnemex_debug_disable_change_analyzer_for_various_scenarios(void) { debug_flags[2] = false; }

/* One volume here (the file system the agent runs on); its "journal" is whole-file reading. */
EXPORT int32_t alnemex_init_all_journals(uint8_t *results, int32_t cap)
{
    journals_ready = true;
    if (cap > 0) results[0] = 1;
    log_line("journals initialised: 1 volume");
    return 1;
}

EXPORT bool alnemex_check_range_tracking_enabled(char volume) { return journals_ready; }
EXPORT void alnemex_restart_journal(char volume) { log_line("journal restart requested for %c", volume); }

/* ---- hashing ---- */

typedef struct Alnemex_Streaming_Hash {
    uint16_t type;
    XXH3_state_t *xxh3;
    XXH64_state_t *xxh64;
    XXH32_state_t *xxh32;
} Alnemex_Streaming_Hash;

EXPORT Alnemex_Streaming_Hash *alnemex_init_hash_stream(uint16_t type)
{
    Alnemex_Streaming_Hash *h = calloc(1, sizeof *h);
    h->type = (type == HASH_BLAKE3 || type == HASH_MEOW) ? HASH_XXH128 : type;
    if (h->type == HASH_XXH128) { h->xxh3 = XXH3_createState(); XXH3_128bits_reset(h->xxh3); }
    else if (h->type == HASH_XXH64) { h->xxh64 = XXH64_createState(); XXH64_reset(h->xxh64, 0); }
    else if (h->type == HASH_XXH32) { h->xxh32 = XXH32_createState(); XXH32_reset(h->xxh32, 0); }
    live_objects++;
    return h;
}

EXPORT void alnemex_feed_hash_stream(Alnemex_Streaming_Hash *h, const void *data, uint64_t len)
{
    if (h->xxh3) XXH3_128bits_update(h->xxh3, data, len);
    else if (h->xxh64) XXH64_update(h->xxh64, data, len);
    else if (h->xxh32) XXH32_update(h->xxh32, data, len);
}

/* Writes the hash as lower-case hex ("" for NONE) and frees the hasher. */
EXPORT void alnemex_end_hash_stream(Alnemex_Streaming_Hash *h, char *out, uint64_t cap)
{
    char hex[40] = "";
    if (h->xxh3) {
        XXH128_hash_t v = XXH3_128bits_digest(h->xxh3);
        snprintf(hex, sizeof hex, "%016llx%016llx", (unsigned long long)v.high64, (unsigned long long)v.low64);
        XXH3_freeState(h->xxh3);
    } else if (h->xxh64) {
        snprintf(hex, sizeof hex, "%016llx", (unsigned long long)XXH64_digest(h->xxh64));
        XXH64_freeState(h->xxh64);
    } else if (h->xxh32) {
        snprintf(hex, sizeof hex, "%08x", XXH32_digest(h->xxh32));
        XXH32_freeState(h->xxh32);
    }
    snprintf(out, cap, "%s", hex);
    free(h);
    live_objects--;
}

/* ---- metadata ---- */

typedef struct Backup_Metadata {
    /* read by the managed side */
    char *chain_guid;
    char *file_path;
    char *hash;
    uint64_t file_size;
    int64_t journal_id;
    int64_t begin_usn;
    int64_t end_usn;
    int32_t version;
    uint16_t hash_type;
    uint16_t compression;
} Backup_Metadata;

EXPORT void free_backup_metadata(Backup_Metadata *m)
{
    if (!m) return;
    free(m->chain_guid);
    free(m->file_path);
    free(m->hash);
    free(m);
}

/* NULL when the file is missing or is not metadata written by this library. */
EXPORT Backup_Metadata *load_backup_metadata(const char *path)
{
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    char line[8192];
    Backup_Metadata *m = NULL;
    if (fgets(line, sizeof line, f) && strncmp(line, META_MAGIC, strlen(META_MAGIC)) == 0) {
        m = calloc(1, sizeof *m);
        while (fgets(line, sizeof line, f)) {
            line[strcspn(line, "\n")] = 0;
            char *v = strchr(line, '=');
            if (!v) continue;
            *v++ = 0;
            if (!strcmp(line, "chain_guid")) m->chain_guid = strdup(v);
            else if (!strcmp(line, "file_path")) m->file_path = strdup(v);
            else if (!strcmp(line, "hash")) m->hash = strdup(v);
            else if (!strcmp(line, "file_size")) m->file_size = strtoull(v, NULL, 10);
            else if (!strcmp(line, "journal_id")) m->journal_id = strtoll(v, NULL, 10);
            else if (!strcmp(line, "begin_usn")) m->begin_usn = strtoll(v, NULL, 10);
            else if (!strcmp(line, "end_usn")) m->end_usn = strtoll(v, NULL, 10);
            else if (!strcmp(line, "version")) m->version = atoi(v);
            else if (!strcmp(line, "hash_type")) m->hash_type = (uint16_t)atoi(v);
            else if (!strcmp(line, "compression")) m->compression = (uint16_t)atoi(v);
        }
        if (!m->chain_guid || !m->file_path) { free_backup_metadata(m); m = NULL; }
    }
    fclose(f);
    return m;
}

/* ---- file backup ---- */

typedef struct Backup_Manager Backup_Manager;

typedef struct Backup_Stream {
    /* read by the managed side */
    uint64_t stream_length;
    uint64_t real_length;
    int32_t version;
    int32_t stream_error;
    uint64_t prepare_error;
    char *guid;
    char *file_name;
    char *error_description;
    /* private */
    Backup_Manager *owner;
    FILE *file;
    uint16_t compression;
    bool hash_real_file, started, ended, terminated;
    Alnemex_Streaming_Hash *hash;
    char *final_hash;
    uint8_t *pending, *raw;
    size_t pending_len, pending_pos;
} Backup_Stream;

typedef struct Job { char *path; char *guid; int32_t version; uint16_t compression; } Job;

struct Backup_Manager {
    void *allocator; /* first 8 bytes, handed to the managed string helper; unused here */
    Job *jobs;
    size_t job_count;
    Backup_Stream **streams;
    size_t stream_count;
};

static void set_error(char **slot, const char *fmt, const char *arg)
{
    char buf[4352];
    snprintf(buf, sizeof buf, fmt, arg);
    free(*slot);
    *slot = strdup(buf);
    log_line("%s", buf);
}

static char *new_guid(void)
{
    static bool seeded;
    if (!seeded) { srand((unsigned)time(NULL) ^ (unsigned)(uintptr_t)&seeded); seeded = true; }
    uint8_t b[16];
    FILE *r = fopen("/dev/urandom", "rb");
    if (!r || fread(b, 1, 16, r) != 16) for (int i = 0; i < 16; i++) b[i] = (uint8_t)rand();
    if (r) fclose(r);
    b[6] = (b[6] & 0x0f) | 0x40;
    b[8] = (b[8] & 0x3f) | 0x80;
    char *s = malloc(37);
    snprintf(s, 37, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
             b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
    return s;
}

/* UTF-16 (the managed char buffer) to UTF-8. */
static char *utf16_to_utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

EXPORT Backup_Manager *init_backup_manager(void)
{
    live_objects++;
    return calloc(1, sizeof(Backup_Manager));
}

static bool add_job(Backup_Manager *m, char *path, char *guid, int32_t version, uint16_t compression)
{
    if (compression > COMP_ZSTD) { free(path); free(guid); return false; }
    m->jobs = realloc(m->jobs, (m->job_count + 1) * sizeof(Job));
    m->jobs[m->job_count++] = (Job){path, guid, version, compression};
    return true;
}

EXPORT bool backup_manager_queue_full(Backup_Manager *m, const uint16_t *path, uint16_t compression)
{
    if (!path || !path[0]) return false;
    return add_job(m, utf16_to_utf8(path), new_guid(), 0, compression);
}

/* Takes ownership of metadata_path (allocated by the managed side with malloc). */
EXPORT bool backup_manager_queue_version(Backup_Manager *m, char *metadata_path, uint16_t compression)
{
    Backup_Metadata *prev = load_backup_metadata(metadata_path);
    if (!prev) {
        log_line("queue version: no metadata at %s", metadata_path);
        free(metadata_path);
        return false;
    }
    bool ok = add_job(m, strdup(prev->file_path), strdup(prev->chain_guid), prev->version + 1, compression);
    free_backup_metadata(prev);
    free(metadata_path);
    return ok;
}

EXPORT Backup_Stream **backup_manager_submit(Backup_Manager *m, uint64_t *count)
{
    m->streams = calloc(m->job_count ? m->job_count : 1, sizeof(Backup_Stream *));
    for (size_t i = 0; i < m->job_count; i++) {
        Job *j = &m->jobs[i];
        Backup_Stream *s = calloc(1, sizeof *s);
        s->owner = m;
        s->guid = j->guid;
        s->file_name = j->path;
        j->guid = j->path = NULL;
        s->version = j->version;
        s->compression = j->compression;
        s->hash_real_file = true;
        struct stat st;
        s->file = (stat(s->file_name, &st) == 0 && S_ISREG(st.st_mode)) ? fopen(s->file_name, "rb") : NULL;
        if (!s->file) {
            s->prepare_error = R_COULDNT_OPEN_FILE;
            set_error(&s->error_description, "couldn't open file %s", s->file_name);
        } else {
            s->stream_length = s->real_length = (uint64_t)st.st_size;
        }
        m->streams[m->stream_count++] = s;
        live_objects++;
    }
    *count = m->stream_count;
    return m->streams;
}

EXPORT void set_backup_stream_compression(Backup_Stream *s, uint16_t compression)
{
    if (!s->started && compression <= COMP_ZSTD) s->compression = compression;
}

EXPORT void stream_enable_real_file_hash(Backup_Stream *s) { s->hash_real_file = true; }
EXPORT void stream_disable_real_file_hash(Backup_Stream *s) { s->hash_real_file = false; }

/* Appends one frame (raw length, stored length, data) of raw bytes to the pending output. */
static bool emit_frame(Backup_Stream *s, const uint8_t *raw, uint32_t raw_len)
{
    size_t bound = s->compression == COMP_ZSTD ? ZSTD_compressBound(raw_len)
                 : s->compression == COMP_LZ4 ? (size_t)LZ4_compressBound((int)raw_len) : raw_len;
    uint8_t *out = realloc(s->pending, 8 + bound);
    if (!out) return false;
    s->pending = out;
    size_t stored = raw_len;
    if (raw_len && s->compression == COMP_ZSTD) {
        stored = ZSTD_compress(out + 8, bound, raw, raw_len, 3);
        if (ZSTD_isError(stored)) return false;
    } else if (raw_len && s->compression == COMP_LZ4) {
        int n = LZ4_compress_default((const char *)raw, (char *)out + 8, (int)raw_len, (int)bound);
        if (n <= 0) return false;
        stored = (size_t)n;
    } else if (raw_len) {
        memcpy(out + 8, raw, raw_len);
    }
    uint32_t hdr[2] = {raw_len, (uint32_t)stored};
    memcpy(out, hdr, 8);
    s->pending_len = 8 + stored;
    s->pending_pos = 0;
    return true;
}

typedef struct { uint64_t disk_read_size; uint64_t write_size; } Backup_Stream_Advance_Result;

EXPORT Backup_Stream_Advance_Result read_backup_stream(Backup_Stream *s, void *buffer, uint64_t size)
{
    Backup_Stream_Advance_Result r = {0, 0};
    if (s->prepare_error || s->terminated || !s->file) { s->stream_error = SE_INVALID_ITERATION; return r; }
    if (!s->started) {
        s->started = true;
        uint8_t header[64] = {0};
        memcpy(header, BIN_MAGIC, 8);
        snprintf((char *)header + 8, 40, "%s", s->guid);
        memcpy(header + 48, &s->version, 4);
        memcpy(header + 52, &s->compression, 2);
        memcpy(header + 56, &s->real_length, 8);
        s->pending = malloc(64);
        memcpy(s->pending, header, 64);
        s->pending_len = 64;
        if (s->hash_real_file) s->hash = alnemex_init_hash_stream(HASH_XXH128);
    }
    uint8_t *out = buffer;
    while (r.write_size < size) {
        if (s->pending_pos == s->pending_len) {
            if (s->ended) break;
            if (!s->raw && !(s->raw = malloc(CHUNK))) { s->stream_error = SE_MEMORY; break; }
            uint8_t *raw = s->raw;
            size_t n = fread(raw, 1, CHUNK, s->file);
            if (n == 0 && ferror(s->file)) { s->stream_error = SE_IO; set_error(&s->error_description, "read error on %s", s->file_name); break; }
            r.disk_read_size += n;
            if (s->hash) alnemex_feed_hash_stream(s->hash, raw, n);
            if (n == 0) s->ended = true; /* the empty frame closes the binary */
            if (!emit_frame(s, raw, (uint32_t)n)) { s->stream_error = SE_COMPRESSION; set_error(&s->error_description, "compression failed on %s", s->file_name); break; }
        }
        size_t take = s->pending_len - s->pending_pos;
        if (take > size - r.write_size) take = size - r.write_size;
        memcpy(out + r.write_size, s->pending + s->pending_pos, take);
        s->pending_pos += take;
        r.write_size += take;
    }
    if (s->ended && s->pending_pos == s->pending_len && s->hash) {
        char hex[40];
        alnemex_end_hash_stream(s->hash, hex, sizeof hex);
        s->hash = NULL;
        s->final_hash = strdup(hex);
    }
    return r;
}

typedef struct { bool success; } Terminate_Backup_Result;

/* Writes the metadata of a stream read to its end; no success (with error_description) otherwise. */
EXPORT Terminate_Backup_Result terminate_backup_success(Backup_Stream *s, const char *metadata_path)
{
    if (s->prepare_error || s->stream_error || !s->ended || s->pending_pos != s->pending_len || s->terminated) {
        set_error(&s->error_description, "stream of %s was not read to its end", s->file_name);
        return (Terminate_Backup_Result){false};
    }
    FILE *f = fopen(metadata_path, "w");
    if (!f) { set_error(&s->error_description, "couldn't write metadata %s", metadata_path); return (Terminate_Backup_Result){false}; }
    fprintf(f, META_MAGIC "\nchain_guid=%s\nversion=%d\nfile_path=%s\nfile_size=%llu\ncompression=%u\nhash_type=%d\nhash=%s\njournal_id=0\nbegin_usn=0\nend_usn=0\n",
            s->guid, s->version, s->file_name, (unsigned long long)s->real_length, s->compression,
            s->final_hash ? HASH_XXH128 : HASH_NONE, s->final_hash ? s->final_hash : "");
    bool ok = fclose(f) == 0;
    s->terminated = true;
    if (s->file) { fclose(s->file); s->file = NULL; }
    return (Terminate_Backup_Result){ok};
}

EXPORT void terminate_backup_fail(Backup_Stream *s)
{
    s->terminated = true;
    if (s->file) { fclose(s->file); s->file = NULL; }
}

EXPORT void free_backup_stream(Backup_Stream *s)
{
    if (!s) return;
    for (size_t i = 0; s->owner && i < s->owner->stream_count; i++)
        if (s->owner->streams[i] == s) s->owner->streams[i] = NULL;
    if (s->file) fclose(s->file);
    if (s->hash) { char hex[40]; alnemex_end_hash_stream(s->hash, hex, sizeof hex); }
    free(s->guid); free(s->file_name); free(s->error_description); free(s->final_hash); free(s->pending); free(s->raw);
    free(s);
    live_objects--;
}

/* Succeeds once every stream has been terminated, as a success or a failure. */
EXPORT bool backup_manager_post_backup(Backup_Manager *m)
{
    for (size_t i = 0; i < m->stream_count; i++)
        if (m->streams[i] && !m->streams[i]->terminated) {
            log_line("post backup: stream of %s was not terminated", m->streams[i]->file_name);
            return false;
        }
    return true;
}

EXPORT void free_backup_manager(Backup_Manager *m)
{
    for (size_t i = 0; i < m->stream_count; i++) free_backup_stream(m->streams[i]);
    for (size_t i = 0; i < m->job_count; i++) { free(m->jobs[i].path); free(m->jobs[i].guid); }
    free(m->jobs); free(m->streams); free(m);
    live_objects--;
}

/* ---- restore ---- */

typedef struct Local_Restore_Ctx {
    /* read by the managed side */
    uint64_t target_file_size;
    char *hash;
    char *chain_guid;
    char *suggested_path;
    uint16_t hash_type;
    /* private */
    FILE *bin;
    uint16_t compression;
    bool ended;
    uint8_t *raw;
    size_t raw_len, raw_pos;
    Alnemex_Streaming_Hash *check;
} Local_Restore_Ctx;

static FILE *find_binary(const char *dir, const char *guid, int32_t version, uint16_t *compression)
{
    DIR *d = opendir(dir);
    if (!d) return NULL;
    struct dirent *e;
    FILE *found = NULL;
    char path[4352];
    while (!found && (e = readdir(d))) {
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        FILE *f = fopen(path, "rb");
        uint8_t h[64];
        int32_t v;
        if (f && fread(h, 1, 64, f) == 64 && !memcmp(h, BIN_MAGIC, 8) && !strncmp((char *)h + 8, guid, 40)
            && (memcpy(&v, h + 48, 4), v == version)) {
            memcpy(compression, h + 52, 2);
            found = f;
        } else if (f) {
            fclose(f);
        }
    }
    closedir(d);
    return found;
}

/* NULL when the metadata can't be read or its binary isn't in the directory. */
EXPORT Local_Restore_Ctx *prepare_local_restore(const char *metadata_path, const char *binary_directory)
{
    Backup_Metadata *m = load_backup_metadata(metadata_path);
    if (!m) { log_line("restore: no metadata at %s", metadata_path); return NULL; }
    uint16_t compression = 0;
    FILE *bin = find_binary(binary_directory, m->chain_guid, m->version, &compression);
    if (!bin) {
        log_line("restore: binary of %s version %d not found in %s", m->chain_guid, m->version, binary_directory);
        free_backup_metadata(m);
        return NULL;
    }
    Local_Restore_Ctx *c = calloc(1, sizeof *c);
    c->target_file_size = m->file_size;
    c->hash = m->hash ? m->hash : strdup("");
    c->chain_guid = m->chain_guid;
    c->suggested_path = m->file_path;
    c->hash_type = m->hash_type;
    c->bin = bin;
    c->compression = compression;
    if (c->hash[0]) c->check = alnemex_init_hash_stream(c->hash_type);
    free(m);
    live_objects++;
    return c;
}

typedef struct { uint64_t filled_size; int32_t error; int32_t reserved; } Local_Restore_Advance_Result;

/* Fills the buffer with restored bytes; 0 bytes and no error at the end. */
EXPORT Local_Restore_Advance_Result advance_local_restore(Local_Restore_Ctx *c, void *buffer, uint64_t size)
{
    Local_Restore_Advance_Result r = {0, SE_NONE, 0};
    uint8_t *out = buffer;
    while (r.filled_size < size) {
        if (c->raw_pos == c->raw_len) {
            if (c->ended) break;
            uint32_t hdr[2];
            if (fread(hdr, 4, 2, c->bin) != 2) { r.error = SE_IO; break; }
            if (hdr[0] == 0) {
                c->ended = true;
                if (c->check) {
                    char hex[40];
                    alnemex_end_hash_stream(c->check, hex, sizeof hex);
                    c->check = NULL;
                    if (strcmp(hex, c->hash)) { r.error = SE_INTERNAL; log_line("restore: hash mismatch for %s", c->suggested_path); }
                }
                break;
            }
            uint8_t *stored = malloc(hdr[1]);
            c->raw = realloc(c->raw, hdr[0]);
            bool ok = stored && c->raw && fread(stored, 1, hdr[1], c->bin) == hdr[1];
            if (!ok) { free(stored); r.error = SE_IO; break; }
            if (c->compression == COMP_ZSTD) ok = ZSTD_decompress(c->raw, hdr[0], stored, hdr[1]) == hdr[0];
            else if (c->compression == COMP_LZ4) ok = LZ4_decompress_safe((char *)stored, (char *)c->raw, (int)hdr[1], (int)hdr[0]) == (int)hdr[0];
            else if ((ok = hdr[0] == hdr[1])) memcpy(c->raw, stored, hdr[0]);
            free(stored);
            if (!ok) { r.error = SE_COMPRESSION; break; }
            if (c->check) alnemex_feed_hash_stream(c->check, c->raw, hdr[0]);
            c->raw_len = hdr[0];
            c->raw_pos = 0;
        }
        size_t take = c->raw_len - c->raw_pos;
        if (take > size - r.filled_size) take = size - r.filled_size;
        memcpy(out + r.filled_size, c->raw + c->raw_pos, take);
        c->raw_pos += take;
        r.filled_size += take;
    }
    return r;
}

EXPORT void free_local_restore_ctx(Local_Restore_Ctx *c)
{
    if (c->bin) fclose(c->bin);
    if (c->check) { char hex[40]; alnemex_end_hash_stream(c->check, hex, sizeof hex); }
    free(c->hash); free(c->chain_guid); free(c->suggested_path); free(c->raw); free(c);
    live_objects--;
}

/* ---- SQL Server and VSS: no SQL Server writer on this machine ---- */

typedef struct SQL_Backup_Manager { int unused; } SQL_Backup_Manager;
typedef struct SQL_Backup_Stream SQL_Backup_Stream; /* never made here */

EXPORT SQL_Backup_Manager *sql_backup_manager_init(void)
{
    live_objects++;
    return calloc(1, sizeof(SQL_Backup_Manager));
}

EXPORT bool sql_backup_manager_queue_full(SQL_Backup_Manager *m, char *instance, char *database, uint16_t compression)
{
    log_line("SQL backup of %s\\%s refused: no SQL Server on this machine", instance, database);
    free(instance);
    free(database);
    return false;
}

EXPORT bool sql_backup_manager_queue_version(SQL_Backup_Manager *m, char *metadata_path, uint16_t compression)
{
    log_line("SQL version backup from %s refused: no SQL Server on this machine", metadata_path);
    free(metadata_path);
    return false;
}

EXPORT SQL_Backup_Stream **sql_backup_manager_submit(SQL_Backup_Manager *m, uint64_t *count)
{
    *count = 0;
    return NULL;
}

EXPORT bool sql_backup_manager_post_backup(SQL_Backup_Manager *m) { return false; }

EXPORT void sql_backup_manager_free(SQL_Backup_Manager *m)
{
    if (!m) return;
    free(m);
    live_objects--;
}

EXPORT Backup_Stream_Advance_Result read_from_sql_stream(SQL_Backup_Stream *s, void *buffer, uint32_t size)
{
    return (Backup_Stream_Advance_Result){0, 0};
}
EXPORT bool terminate_sql_backup_success(SQL_Backup_Stream *s, const char *metadata_path) { return false; }
EXPORT void terminate_sql_backup_fail(SQL_Backup_Stream *s) {}
EXPORT void free_sql_backup_stream(SQL_Backup_Stream *s) {}

EXPORT void *alnemex_get_sql_databases(uint64_t *count)
{
    *count = 0;
    return NULL;
}

EXPORT void *load_sql_version(const char *metadata_path) { return NULL; }

EXPORT Local_Restore_Ctx **prepare_sql_restore(const char *metadata_path, const char *binary_directory, uint64_t *count)
{
    *count = 0;
    log_line("SQL restore from %s refused: no SQL Server on this machine", metadata_path);
    return NULL;
}

typedef struct Alnemex_VSS_SQL_Restore_Ctx {
    /* read by the managed side */
    uint16_t error_enum;
    char *error_description;
} Alnemex_VSS_SQL_Restore_Ctx;

EXPORT Alnemex_VSS_SQL_Restore_Ctx *create_vss_restore_context(void)
{
    Alnemex_VSS_SQL_Restore_Ctx *c = calloc(1, sizeof *c);
    c->error_enum = VSS_NO_SQL_WRITER_IN_SYSTEM;
    c->error_description = strdup("no SQL Server VSS writer on this machine");
    live_objects++;
    return c;
}

EXPORT bool vss_restore_queue(Alnemex_VSS_SQL_Restore_Ctx *c, const char *metadata_path, uint64_t count,
                              const char **original_paths, const char **directories)
{
    return false;
}

EXPORT void vss_restore_report(Alnemex_VSS_SQL_Restore_Ctx *c, const char *instance, const char *database, bool success) {}
EXPORT bool apply_vss_restore(Alnemex_VSS_SQL_Restore_Ctx *c) { return false; }
EXPORT bool complete_vss_restore_ctx(Alnemex_VSS_SQL_Restore_Ctx *c) { return false; }

EXPORT void release_vss_context(Alnemex_VSS_SQL_Restore_Ctx *c)
{
    if (!c) return;
    free(c->error_description);
    free(c);
    live_objects--;
}

/* ---- extension search (the imaging side): a walk of the folder given, or of the volume's root,
 * which is / here (one volume, the file system the agent runs on) ---- */

typedef struct { char **data; uint64_t count; uint64_t capacity; } String_Array;

/* Win32 SYSTEMTIME */
typedef struct { uint16_t year, month, day_of_week, day, hour, minute, second, millisecond; } Date;

typedef struct {
    char *name;
    uint64_t size;
    uint64_t non_recursive_child_count;
    bool is_directory, is_compressed, is_hidden, is_encrypted;
    Date creation_date, modification_date;
} FS_Extension_Search_File;

typedef struct {
    FS_Extension_Search_File *files;
    uint64_t count;
    bool error;
    char *error_description;
} FS_Extension_Search_Result;

static Date local_date(time_t t)
{
    struct tm tm;
    localtime_r(&t, &tm);
    return (Date){tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_wday, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, 0};
}

/* Listed extensions are matched without their leading dot and case; an empty list takes all. */
static bool extension_listed(const char *name, String_Array extensions)
{
    if (extensions.count == 0) return true;
    const char *dot = strrchr(name, '.');
    for (uint64_t i = 0; dot && i < extensions.count; i++) {
        const char *e = extensions.data[i];
        if (!strcasecmp(dot + 1, e[0] == '.' ? e + 1 : e)) return true;
    }
    return false;
}

static uint64_t count_entries(const char *dir)
{
    uint64_t n = 0;
    DIR *d = opendir(dir);
    if (!d) return 0;
    for (struct dirent *e; (e = readdir(d));) n += strcmp(e->d_name, ".") && strcmp(e->d_name, "..");
    closedir(d);
    return n;
}

static void search_directory(FS_Extension_Search_Result *r, uint64_t *cap, DIR *d, const char *dir,
                             String_Array extensions, bool include_directories)
{
    for (struct dirent *e; (e = readdir(d));) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char path[4096];
        snprintf(path, sizeof path, "%s%s%s", dir, dir[strlen(dir) - 1] == '/' ? "" : "/", e->d_name);
        struct stat st;
        if (lstat(path, &st) != 0) continue;
        bool is_dir = S_ISDIR(st.st_mode);
        if (is_dir ? include_directories : extension_listed(e->d_name, extensions)) {
            if (r->count == *cap) r->files = realloc(r->files, (*cap = *cap ? *cap * 2 : 64) * sizeof *r->files);
            r->files[r->count++] = (FS_Extension_Search_File){
                .name = strdup(path), .size = is_dir ? 0 : (uint64_t)st.st_size,
                .non_recursive_child_count = is_dir ? count_entries(path) : 0,
                .is_directory = is_dir, .is_hidden = e->d_name[0] == '.',
                .creation_date = local_date(st.st_ctime), .modification_date = local_date(st.st_mtime)};
        }
        DIR *sub = is_dir ? opendir(path) : NULL;
        if (sub) { search_directory(r, cap, sub, path, extensions, include_directories); closedir(sub); }
    }
}

EXPORT FS_Extension_Search_Result search_extension(char volume, String_Array extensions, const char *path,
                                                   bool include_directories)
{
    FS_Extension_Search_Result r = {0};
    uint64_t cap = 0;
    const char *root = path ? path : "/";
    DIR *d = opendir(root);
    if (!d) {
        r.error = true;
        set_error(&r.error_description, "couldn't open %s for the extension search", root);
        return r;
    }
    search_directory(&r, &cap, d, root, extensions, include_directories);
    closedir(d);
    return r;
}

EXPORT void free_extension_search_result(FS_Extension_Search_Result *r)
{
    for (uint64_t i = 0; i < r->count; i++) free(r->files[i].name);
    free(r->files);
    free(r->error_description);
    *r = (FS_Extension_Search_Result){0};
}
