/* Stand-in for the engine's native library AlnoviaSDK (not the real engine): errors, logger, client,
 * billing, models, media sizes, devices and frames. Everything is computed locally from the input. */
#define _GNU_SOURCE
#include "alnovia.h"
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { CLIENT_MAGIC = 0x434c4931, LIST_MAGIC = 0x4c535431, FRAME_MAGIC = 0x46524d31 };

void *handle_of(intptr_t h, uint32_t magic) { return h && *(uint32_t *)h == magic ? (void *)h : NULL; }

/* ---- errors and logger ---- */

static _Thread_local alnovia_error_info last_error;

int fail(int code, int http_status, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    last_error = (alnovia_error_info){ sizeof last_error, code, 0, http_status };
    vsnprintf(last_error.message, sizeof last_error.message, fmt, ap);
    va_end(ap);
    logf_(LOG_BUSINESS, 3, "error %d: %s", code, last_error.message);
    return code;
}

API int alnovia_last_error_info(alnovia_error_info *info)
{
    if (!info || info->struct_size < sizeof *info) return E_BUFFER;
    *info = last_error;
    return 0;
}

static pthread_mutex_t log_mu = PTHREAD_MUTEX_INITIALIZER;
static alnovia_log_record log_ring[256];
static unsigned log_head, log_count, log_options, log_language = 1;
static uint64_t log_sequence;

static int64_t clock_us(clockid_t id)
{
    struct timespec ts;
    clock_gettime(id, &ts);
    return ts.tv_sec * 1000000LL + ts.tv_nsec / 1000;
}

int64_t now_us(void) { return clock_us(CLOCK_MONOTONIC); }

/* Records what the stand-in did, in the categories the caller switched on (the oldest of 256 drops). */
void logf_(int category, int level, const char *fmt, ...)
{
    static const char *names[2][2] = { { "业务", "性能" }, { "business", "performance" } };
    if (!(__atomic_load_n(&log_options, __ATOMIC_RELAXED) & (unsigned)category)) return;
    va_list ap;
    va_start(ap, fmt);
    pthread_mutex_lock(&log_mu);
    alnovia_log_record *r = &log_ring[(log_head + log_count) % 256];
    if (log_count == 256) log_head = (log_head + 1) % 256; else log_count++;
    r->level = level, r->timestamp_us = clock_us(CLOCK_REALTIME), r->sequence = ++log_sequence;
    snprintf(r->category, sizeof r->category, "%s", names[log_language][category == LOG_PERFORMANCE]);
    vsnprintf(r->message, sizeof r->message, fmt, ap);
    pthread_mutex_unlock(&log_mu);
    va_end(ap);
}

API int alnovia_logger_configure(uint32_t options, int32_t language)
{
    if (options & ~3u || (language != 0 && language != 1)) return fail(E_CONFIG, 0, "bad logger options %u / language %d", options, language);
    pthread_mutex_lock(&log_mu);
    log_language = (unsigned)language;
    __atomic_store_n(&log_options, options, __ATOMIC_RELAXED);
    pthread_mutex_unlock(&log_mu);
    logf_(LOG_BUSINESS, 1, "logger configured: options %u, language %d", options, language);
    return 0;
}

API int alnovia_logger_poll(alnovia_log_record *record)
{
    CHECK_SIZE(record);
    pthread_mutex_lock(&log_mu);
    int empty = !log_count;
    if (!empty) *record = log_ring[log_head], log_head = (log_head + 1) % 256, log_count--;
    pthread_mutex_unlock(&log_mu);
    record->struct_size = sizeof *record;
    return empty;
}

API const char *alnovia_version(void) { return "2.0.0-stand-in"; }

uint64_t fnv(const void *data, size_t n, uint64_t h)
{
    for (size_t i = 0; i < n; i++) h = (h ^ ((const uint8_t *)data)[i]) * 1099511628211ULL;
    return h;
}

/* ---- client and billing ---- */

typedef struct { uint32_t magic; int environment; } client_t;

int client_valid(intptr_t h) { return handle_of(h, CLIENT_MAGIC) != NULL; }
#define NEED_CLIENT(h) if (!client_valid(h)) return fail(E_CONFIG, 0, "invalid client handle")

API int alnovia_client_create_with_options(const alnovia_client_options *o, intptr_t *out)
{
    CHECK_SIZE(o);
    if (!out || o->abi_version != 2 || (o->environment != 0 && o->environment != 1) || o->logger_options & ~3u)
        return fail(E_CONFIG, 0, "bad client options (ABI %u, environment %d, logger %u)", o->abi_version, o->environment, o->logger_options);
    if (!o->api_key || !*o->api_key) return fail(E_API_KEY, 0, "the API key is empty");
    __atomic_fetch_or(&log_options, o->logger_options, __ATOMIC_RELAXED);
    client_t *c = malloc(sizeof *c);
    *c = (client_t){ CLIENT_MAGIC, o->environment };
    logf_(LOG_BUSINESS, 1, "client created (%s environment, timeout %u ms)", o->environment ? "global" : "china", o->http_timeout_ms);
    *out = (intptr_t)c;
    return 0;
}

API void alnovia_client_destroy(intptr_t h)
{
    client_t *c = handle_of(h, CLIENT_MAGIC);
    if (c) c->magic = 0, free(c), logf_(LOG_BUSINESS, 1, "client destroyed");
}

API int alnovia_client_get_capabilities(intptr_t h, alnovia_capabilities *caps)
{
    NEED_CLIENT(h);
    CHECK_SIZE(caps);
    caps->abi_version = 2;
    caps->flags = 1 | 2 | 8 | 32 | 64 | 128; /* rtc, camera, storage, trajectory, remote media, external audio */
    return 0;
}

API int alnovia_client_get_credit_balance(intptr_t h, alnovia_credit_balance *balance, const alnovia_request_cancellation *c)
{
    NEED_CLIENT(h);
    CHECK_SIZE(balance);
    if (c) CHECK_SIZE(c);
    for (int i = 0; i < 8; i++) { /* the billing query takes a 40 ms round trip, cancellable throughout */
        if (c && c->is_cancelled && c->is_cancelled(c->context)) return fail(E_CANCELLED, 0, "the credit query was cancelled");
        nanosleep(&(struct timespec){ 0, 5000000 }, NULL);
    }
    balance->current_balance = 0; /* billing: the account is unpaid */
    logf_(LOG_BUSINESS, 1, "credit balance queried: 0 (unpaid)");
    return 0;
}

/* ---- models and media sizes ---- */

static const model_t models[] = {
    { "x2.1", "X2.1", { { 1920, 1080, 30 }, { 1080, 1920, 30 }, { 1408, 1408, 30 }, { 1152, 1536, 30 }, { 1536, 1152, 30 } },
      { 1920, 1080, 30 }, 65536, 2088960, 8 },
    { "x2.1-flash", "X2.1 Flash", { { 1280, 704, 30 }, { 704, 1280, 30 }, { 960, 960, 30 }, { 1024, 768, 30 }, { 768, 1024, 30 } },
      { 1280, 704, 30 }, 65536, 921600, 32 },
};

const model_t *model_find(const char *id)
{
    for (int i = 0; id && i < 2; i++)
        if (!strcmp(models[i].id, id)) return &models[i];
    return NULL;
}

#define NEED_MODEL(m, id) const model_t *m = model_find(id); if (!m) return fail(E_CONFIG, 0, "unknown model %s", id ? id : "(null)")

API int alnovia_model_get_info(const char *model, alnovia_model_info *info)
{
    NEED_MODEL(m, model);
    CHECK_SIZE(info);
    info->identifier = m->id, info->display_name = m->name, info->format_count = 5;
    memcpy(info->supported_formats, m->formats, sizeof m->formats);
    info->default_camera_format = m->camera;
    info->minimum_input_pixels = m->min_px, info->maximum_input_pixels = m->max_px, info->input_size_alignment = m->align;
    return 0;
}

/* Scales a size into the model's pixel limits, keeping its aspect, then snaps both sides to the alignment. */
static void fit_pixels(const model_t *m, double *w, double *h)
{
    double px = *w * *h, a = m->align;
    double s = px > m->max_px ? sqrt(m->max_px / px) : px < m->min_px ? sqrt(m->min_px / px) : 1;
    double (*snap)(double) = s > 1 ? ceil : floor;
    *w = fmax(a, snap(*w * s / a) * a), *h = fmax(a, snap(*h * s / a) * a);
}

/* A generated picture also keeps its longer side within the model's longest format side. */
void gen_size(const model_t *m, double *w, double *h)
{
    double longest = 0;
    fit_pixels(m, w, h);
    for (int i = 0; i < 5; i++) longest = fmax(longest, fmax(m->formats[i].width, m->formats[i].height));
    double big = fmax(*w, *h), *shorter = *w >= *h ? h : w;
    if (big > longest) *shorter = fmax(m->align, round(*shorter * longest / big / m->align) * m->align), *(shorter == h ? w : h) = longest;
}

#define NEED_SIZE(s) if (!(s) || !((s)->width > 0 && (s)->height > 0 && isfinite((s)->width) && isfinite((s)->height))) \
    return fail(E_CONFIG, 0, "sizes must be positive and finite")

API int alnovia_resolve_media_size(const char *model, const alnovia_media_size *src, int camera, alnovia_media_size *out)
{
    NEED_MODEL(m, model);
    NEED_SIZE(src);
    double w = src->width, h = src->height, aspect = log(w / h);
    int best = 0; /* a camera captures in the supported format nearest to the wanted aspect */
    for (int i = 1; i < 5; i++)
        if (fabs(log(m->formats[i].width / (double)m->formats[i].height) - aspect) <
            fabs(log(m->formats[best].width / (double)m->formats[best].height) - aspect)) best = i;
    if (camera) w = m->formats[best].width, h = m->formats[best].height;
    else fit_pixels(m, &w, &h);
    *out = (alnovia_media_size){ w, h };
    return 0;
}

API int alnovia_resolve_generation_size(const char *model, const alnovia_media_size *src, alnovia_media_size *out)
{
    NEED_MODEL(m, model);
    NEED_SIZE(src);
    double w = src->width, h = src->height;
    gen_size(m, &w, &h);
    *out = (alnovia_media_size){ w, h };
    return 0;
}

API int alnovia_resolve_target_size(const alnovia_media_size *src, const alnovia_media_size *max, alnovia_media_size *out)
{
    NEED_SIZE(src);
    NEED_SIZE(max);
    double s = fmin(1, fmin(max->width / src->width, max->height / src->height));
    *out = (alnovia_media_size){ fmax(1, floor(src->width * s)), fmax(1, floor(src->height * s)) };
    return 0;
}

/* ---- devices ---- */

const device_t cameras[3] = {
    { "stand-in-camera-0", "Stand-in Front Camera", 1, PIX_BGRA },
    { "stand-in-camera-1", "Stand-in Back Camera", 2, PIX_NV12 },
    { "stand-in-camera-2", "Stand-in USB Camera", 0, PIX_I420 },
};
const device_t microphones[2] = {
    { "stand-in-mic-0", "Stand-in Microphone", 0, 0, 440, 0.25 },
    { "stand-in-mic-1", "Stand-in Line In", 0, 0, 330, 0.1 },
};

int device_index(int microphone, const char *id)
{
    for (int i = 0; id && i < 3 - microphone; i++)
        if (!strcmp((microphone ? microphones : cameras)[i].id, id)) return i;
    return id ? -1 : 0;
}

typedef struct { uint32_t magic; const device_t *devices; size_t count; } list_t;

static int list_new(int microphone, intptr_t *out)
{
    NEED(out);
    list_t *l = malloc(sizeof *l);
    *l = (list_t){ LIST_MAGIC, microphone ? microphones : cameras, 3 - (size_t)microphone };
    *out = (intptr_t)l;
    return 0;
}

API int alnovia_media_list_cameras(intptr_t *out) { return list_new(0, out); }
API int alnovia_media_list_microphones(intptr_t *out) { return list_new(1, out); }
API size_t alnovia_camera_list_count(intptr_t h) { list_t *l = handle_of(h, LIST_MAGIC); return l ? l->count : 0; }
API void alnovia_camera_list_release(intptr_t h) { list_t *l = handle_of(h, LIST_MAGIC); if (l) l->magic = 0, free(l); }

static const device_t *list_entry(intptr_t h, size_t index)
{
    list_t *l = handle_of(h, LIST_MAGIC);
    return l && index < l->count ? &l->devices[index] : NULL;
}

API int alnovia_camera_list_get(intptr_t h, size_t index, alnovia_camera_info *info)
{
    const device_t *d = list_entry(h, index);
    if (!d) return fail(E_CONFIG, 0, "device index %zu is out of range", index);
    CHECK_SIZE(info);
    info->id = d->id, info->name = d->name, info->is_default = index == 0;
    return 0;
}

API int alnovia_camera_list_get_position(intptr_t h, size_t index, int32_t *position)
{
    const device_t *d = list_entry(h, index);
    if (!d || !position) return fail(E_CONFIG, 0, "device index %zu is out of range", index);
    *position = d->position;
    return 0;
}

/* ---- frames ---- */

static frame_t *alloc_frame(int type, size_t bytes)
{
    frame_t *f = calloc(1, sizeof *f + bytes);
    f->magic = FRAME_MAGIC, f->refs = 1, f->type = type;
    return f;
}

frame_t *frame_new(int pf, uint32_t w, uint32_t h)
{
    size_t ys = (size_t)w * h, cw = (w + 1) / 2, ch = (h + 1) / 2;
    frame_t *f = alloc_frame(2, pf == PIX_BGRA ? ys * 4 : ys + cw * ch * 2);
    f->v = (alnovia_video_frame){ sizeof f->v, pf, w, h, 0, { f->data }, { w }, { ys } };
    if (pf == PIX_BGRA) f->v.strides[0] = w * 4, f->v.plane_sizes[0] = ys * 4;
    for (int i = 1; pf != PIX_BGRA && i < pf; i++) /* NV12: one interleaved UV plane; I420: U and V */
        f->v.planes[i] = f->data + ys + (i - 1) * cw * ch, f->v.strides[i] = cw * (pf == PIX_NV12 ? 2 : 1),
        f->v.plane_sizes[i] = f->v.strides[i] * ch;
    return f;
}

frame_t *audio_new(uint32_t rate, uint32_t channels, uint32_t samples)
{
    frame_t *f = alloc_frame(1, (size_t)samples * channels * 2);
    f->a = (alnovia_audio_frame){ rate, channels, samples, f->data, (size_t)samples * channels * 2 };
    f->dur = (alnovia_media_time){ samples, (int32_t)rate };
    return f;
}

frame_t *frame_ref(frame_t *f) { if (f) __atomic_add_fetch(&f->refs, 1, __ATOMIC_SEQ_CST); return f; }
void frame_unref(frame_t *f) { if (f && !__atomic_sub_fetch(&f->refs, 1, __ATOMIC_SEQ_CST)) f->magic = 0, free(f); }
static uint8_t clamp8(int v) { return v < 0 ? 0 : v > 255 ? 255 : (uint8_t)v; }

/* Fills a frame from RGB (BT.601 studio range for the YUV formats, chroma from each 2x2 block's first pixel). */
void frame_fill(frame_t *f, rgb_fn fn, void *ctx)
{
    alnovia_video_frame *v = &f->v;
    uint8_t c[3];
    for (uint32_t y = 0; y < v->height; y++)
        for (uint32_t x = 0; x < v->width; x++) {
            fn(ctx, x, y, c);
            if (v->pixel_format == PIX_BGRA) {
                uint8_t *p = v->planes[0] + y * v->strides[0] + x * 4;
                p[0] = c[2], p[1] = c[1], p[2] = c[0], p[3] = 255;
                continue;
            }
            v->planes[0][y * v->strides[0] + x] = (uint8_t)(((66 * c[0] + 129 * c[1] + 25 * c[2] + 128) >> 8) + 16);
            if ((x | y) & 1) continue;
            uint8_t u = (uint8_t)(((-38 * c[0] - 74 * c[1] + 112 * c[2] + 128) >> 8) + 128);
            uint8_t w = (uint8_t)(((112 * c[0] - 94 * c[1] - 18 * c[2] + 128) >> 8) + 128);
            if (v->pixel_format == PIX_NV12) v->planes[1][(y / 2) * v->strides[1] + x] = u, v->planes[1][(y / 2) * v->strides[1] + x + 1] = w;
            else v->planes[1][(y / 2) * v->strides[1] + x / 2] = u, v->planes[2][(y / 2) * v->strides[2] + x / 2] = w;
        }
}

void frame_rgb(const frame_t *f, uint32_t x, uint32_t y, uint8_t rgb[3])
{
    const alnovia_video_frame *v = &f->v;
    const uint8_t *p = v->planes[0] + y * v->strides[0] + x * (v->pixel_format == PIX_BGRA ? 4 : 1);
    if (v->pixel_format == PIX_BGRA) { rgb[0] = p[2], rgb[1] = p[1], rgb[2] = p[0]; return; }
    int c = *p - 16, d, e;
    if (v->pixel_format == PIX_NV12) p = v->planes[1] + (y / 2) * v->strides[1] + (x / 2) * 2, d = p[0] - 128, e = p[1] - 128;
    else d = v->planes[1][(y / 2) * v->strides[1] + x / 2] - 128, e = v->planes[2][(y / 2) * v->strides[2] + x / 2] - 128;
    rgb[0] = clamp8((298 * c + 409 * e + 128) >> 8);
    rgb[1] = clamp8((298 * c - 100 * d - 208 * e + 128) >> 8);
    rgb[2] = clamp8((298 * c + 516 * d + 128) >> 8);
}

#define GET_FRAME(h) frame_t *f = handle_of(h, FRAME_MAGIC); if (!f) return fail(E_CONFIG, 0, "invalid frame handle")

API int alnovia_frame_get_view(intptr_t h, alnovia_video_frame *view)
{
    GET_FRAME(h);
    CHECK_SIZE(view);
    *view = f->v;
    return 0;
}

API int alnovia_frame_get_mirrored(intptr_t h, int32_t *mirrored) { GET_FRAME(h); NEED(mirrored); *mirrored = f->mirrored; return 0; }
API int alnovia_media_frame_retain(intptr_t h, intptr_t *out) { GET_FRAME(h); NEED(out); *out = (intptr_t)frame_ref(f); return 0; }
API void alnovia_frame_release(intptr_t h) { frame_unref(handle_of(h, FRAME_MAGIC)); }
API void alnovia_media_frame_release(intptr_t h) { frame_unref(handle_of(h, FRAME_MAGIC)); }

API int alnovia_media_frame_get_view(intptr_t h, alnovia_media_frame_view *view)
{
    GET_FRAME(h);
    CHECK_SIZE(view);
    *view = (alnovia_media_frame_view){ sizeof *view, f->type, f->stream_id, f->discontinuous, f->pts, f->dur };
    if (f->type == 2) view->video = f->v; else view->audio = f->a;
    return 0;
}
