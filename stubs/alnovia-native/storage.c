/* Stand-in for the engine's native library AlnoviaSDK (not the real engine): cloud storage. Uploads
 * are kept in this process's memory under a key derived from their content, so downloads and the
 * generator's reference lookups get the same bytes back. */
#define _GNU_SOURCE
#include "alnovia.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define STORAGE_MAGIC 0x53544f31u
#define UPLOAD_MAGIC 0x55504c31u
#define CHUNK 65536

typedef struct object { struct object *next; char *key, *url, *etag, *type; uint8_t *data; size_t size; } object_t;
typedef struct { uint32_t magic; unsigned cancels; } storage_t;
typedef struct { uint32_t magic; char *url, *key, *etag; } uploaded_t;
typedef void (*progress_fn)(intptr_t, uint64_t, uint64_t);
typedef int (*cancel_fn)(intptr_t);

static pthread_mutex_t store_mu = PTHREAD_MUTEX_INITIALIZER;
static object_t *objects;

int image_kind(const uint8_t *d, size_t n)
{
    if (n >= 8 && !memcmp(d, "\x89PNG\r\n\x1a\n", 8)) return 1;
    if (n >= 3 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF) return 2;
    if (n >= 14 && d[0] == 'B' && d[1] == 'M') return 3;
    if (n >= 12 && !memcmp(d, "RIFF", 4) && !memcmp(d + 8, "WEBP", 4)) return 4;
    return 0;
}

int object_lookup(const char *name, uint8_t **data, size_t *n)
{
    int found = -1;
    pthread_mutex_lock(&store_mu);
    for (object_t *o = objects; o && found; o = o->next)
        if (!strcmp(o->url, name) || !strcmp(o->key, name)) {
            *data = malloc(o->size);
            memcpy(*data, o->data, o->size);
            *n = o->size;
            found = 0;
        }
    pthread_mutex_unlock(&store_mu);
    return found;
}

#define as_storage(h) ((storage_t *)handle_of(h, STORAGE_MAGIC))

API int alnovia_storage_create(intptr_t client, intptr_t *out)
{
    if (!client_valid(client) || !out) return fail(E_CONFIG, 0, "invalid client handle");
    storage_t *s = calloc(1, sizeof *s);
    s->magic = STORAGE_MAGIC;
    *out = (intptr_t)s;
    return 0;
}

API void alnovia_storage_destroy(intptr_t h)
{
    if (as_storage(h)) { as_storage(h)->magic = 0; free((void *)h); }
}

/* Every transfer running when this is called ends with Cancelled; later ones are not affected. */
API void alnovia_storage_cancel(intptr_t h)
{
    if (as_storage(h)) __atomic_add_fetch(&as_storage(h)->cancels, 1, __ATOMIC_SEQ_CST);
}

/* Moves size bytes in 64 KiB chunks at about 64 MB/s, reporting progress and honouring both cancels. */
static int transfer(storage_t *s, unsigned cancels, size_t size, progress_fn progress, cancel_fn cancel, void *ud,
                    FILE *sink, const uint8_t *data)
{
    for (size_t done = 0; done < size;) {
        if ((cancel && cancel((intptr_t)ud)) || __atomic_load_n(&s->cancels, __ATOMIC_SEQ_CST) != cancels)
            return fail(E_CANCELLED, 0, "the transfer was cancelled after %zu of %zu bytes", done, size);
        size_t n = size - done < CHUNK ? size - done : CHUNK;
        if (sink && fwrite(data + done, 1, n, sink) != n) return fail(E_IO, 0, "writing failed: %s", strerror(errno));
        done += n;
        nanosleep(&(struct timespec){ 0, 1000000 }, NULL);
        if (progress) progress((intptr_t)ud, done, size);
    }
    return 0;
}

static uint8_t *read_file(const char *path, size_t *n)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    uint8_t *buf = NULL;
    size_t cap = 0, got;
    *n = 0;
    do {
        if (*n == cap) buf = realloc(buf, cap = cap ? cap * 2 : CHUNK);
        got = fread(buf + *n, 1, cap - *n, f);
        *n += got;
    } while (got);
    fclose(f);
    return buf;
}

API int alnovia_storage_upload_media(intptr_t h, const char *path, const uint8_t *data, size_t length,
                                     const alnovia_upload_options *o, int32_t kind, intptr_t *out,
                                     progress_fn progress, cancel_fn cancel, void *ud)
{
    storage_t *s = as_storage(h);
    if (!s) return fail(E_CONFIG, 0, "invalid storage handle");
    CHECK_SIZE(o);
    if (!out || (kind != 1 && kind != 2)) return fail(E_CONFIG, 0, "media kind %d is not image (1) or video (2)", kind);
    unsigned cancels = __atomic_load_n(&s->cancels, __ATOMIC_SEQ_CST);
    size_t n = length;
    uint8_t *buf = NULL;
    if (path && *path) {
        if (!(buf = read_file(path, &n))) return fail(E_IO, 0, "cannot read %s: %s", path, strerror(errno));
    } else {
        buf = calloc(1, length ? length : 1);
        if (data) memcpy(buf, data, length);
    }
    int rc = 0, kind_of_image = image_kind(buf, n);
    if (!n || (!path && !data)) rc = fail(E_CONFIG, 0, "there is no data to upload");
    else if (kind == 1 && o->check_image_safety && !kind_of_image)
        rc = fail(E_UNSAFE, 0, "the image failed the safety check: it is not a PNG, JPEG, BMP or WebP image");
    else rc = transfer(s, cancels, n, progress, cancel, ud, NULL, NULL);
    if (rc) { free(buf); return rc; }

    static const char *types[] = { "application/octet-stream", "image/png", "image/jpeg", "image/bmp", "image/webp" };
    const char *name = o->file_name && *o->file_name ? o->file_name : path && *path ? path : "upload";
    if (strrchr(name, '/')) name = strrchr(name, '/') + 1;
    uint64_t h1 = fnv(buf, n, FNV0), h2 = fnv(buf, n, h1 ^ 0x9e3779b97f4a7c15ULL);
    object_t *obj = calloc(1, sizeof *obj);
    asprintf(&obj->key, "%s/%016llx/%s", kind == 1 ? "images" : "videos", (unsigned long long)h1, name);
    asprintf(&obj->url, "https://storage.stand-in.invalid/%s", obj->key);
    asprintf(&obj->etag, "\"%016llx%016llx\"", (unsigned long long)h1, (unsigned long long)h2);
    obj->type = strdup(o->content_type && *o->content_type ? o->content_type : types[kind_of_image]);
    obj->data = buf;
    obj->size = n;
    pthread_mutex_lock(&store_mu); /* the same content under the same name is stored once */
    object_t *same = objects;
    while (same && strcmp(same->key, obj->key)) same = same->next;
    if (!same) obj->next = objects, objects = obj;
    pthread_mutex_unlock(&store_mu);
    uploaded_t *u = malloc(sizeof *u);
    *u = (uploaded_t){ UPLOAD_MAGIC, strdup(obj->url), strdup(obj->key), strdup(obj->etag) };
    logf_(LOG_BUSINESS, 1, "uploaded %zu bytes (%s) as %s", n, obj->type, obj->key);
    if (same) free(obj->key), free(obj->url), free(obj->etag), free(obj->type), free(obj->data), free(obj);
    *out = (intptr_t)u;
    return 0;
}

#define as_upload(h) ((uploaded_t *)handle_of(h, UPLOAD_MAGIC))

API int alnovia_uploaded_file_get_info(intptr_t h, alnovia_uploaded_file_info *info)
{
    uploaded_t *u = as_upload(h);
    if (!u) return fail(E_CONFIG, 0, "invalid uploaded file handle");
    CHECK_SIZE(info);
    info->url = u->url;
    info->object_key = u->key;
    info->etag = u->etag;
    return 0;
}

/* The stand-in hands out no string handles (it has no JSON requests), so there is nothing to free. */
API void alnovia_string_release(intptr_t h) { (void)h; }

API void alnovia_uploaded_file_release(intptr_t h)
{
    uploaded_t *u = as_upload(h);
    if (!u) return;
    u->magic = 0;
    free(u->url), free(u->key), free(u->etag), free(u);
}

API int alnovia_storage_download_with_progress(intptr_t h, const char *url, const char *destination, uint64_t *bytes,
                                               progress_fn progress, cancel_fn cancel, void *ud)
{
    storage_t *s = as_storage(h);
    if (!s) return fail(E_CONFIG, 0, "invalid storage handle");
    if (!url || !destination || !*destination || !bytes) return fail(E_CONFIG, 0, "url and destination are required");
    unsigned cancels = __atomic_load_n(&s->cancels, __ATOMIC_SEQ_CST);
    uint8_t *data;
    size_t n;
    if (object_lookup(url, &data, &n)) return fail(E_DOWNLOAD, 404, "no object is stored at %s", url);
    FILE *f = fopen(destination, "wb");
    if (!f) { free(data); return fail(E_IO, 0, "cannot write %s: %s", destination, strerror(errno)); }
    int rc = transfer(s, cancels, n, progress, cancel, ud, f, data);
    if (fclose(f) && !rc) rc = fail(E_IO, 0, "cannot write %s: %s", destination, strerror(errno));
    free(data);
    if (rc) { remove(destination); return rc; }
    *bytes = n;
    logf_(LOG_BUSINESS, 1, "downloaded %zu bytes from %s to %s", n, url, destination);
    return 0;
}
