/* Stand-in for the engine's native library AlnoviaSDK (not the real engine): the realtime session.
 * One worker thread per session captures the stand-in camera and microphone, "sends" the local
 * frames, computes the generated (remote) picture from the latest local frame and the reference
 * image, delivers it, and raises events with the figures it measured while doing so. */
#define _GNU_SOURCE
#include "alnovia.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define RT_MAGIC 0x52544d31u
#define SINK_MAGIC 0x534e4b31u
#define NO_REASON (-1)
enum { ST_IDLE, ST_READY, ST_CONNECTING, ST_CONNECTED, ST_GENERATING, ST_DISCONNECTING };
enum { SRC_NONE, SRC_CAMERA, SRC_EXTERNAL };
enum { EV_STATE = 1, EV_ERROR, EV_STATS, EV_TIMING, EV_QUALITY, EV_PERF, EV_MIC, EV_NETWORK };
typedef int (*cancel_fn)(intptr_t);
typedef struct { alnovia_event e; int reason, err, api, http; char msg[256], sid[40], tid[40]; } event_t;
typedef struct sink sink_t;

typedef struct {
    uint32_t magic; int refs, stop; unsigned epoch; /* epoch: bumped by close, ends blocked calls begun before */
    pthread_mutex_t mu, lmu; pthread_cond_t cv; pthread_t thread; /* lmu is held while listeners run */
    const model_t *m; int64_t src_since;
    int source, cam, mirror, mic, mic_on, mic_off_sent; sink_t *sink;
    uint64_t revs, local_rev, local_seq, done_seq; alnovia_video_format fmt; alnovia_encoding_config enc;
    frame_t *local, *last_sent, *last_recv, *remote, *audio_q[32]; int audio_n;
    int64_t next_cap, next_mic, next_level; double phase; uint64_t audio_pts;
    int state, up_level, down_level, face, beauty_on, fresh; float volume; char sid[40], tid[40];
    uint64_t remote_rev, content_rev, ref_hash, prompt_hash; unsigned beauty_rev, beauty_told;
    alnovia_realtime_video_beauty_options beauty; double points[32][2]; int npoints;
    int64_t t_connect, t_session, t_join, t_publish, t_gen; int timing_sent, limited, windows;
    int64_t win_start, busy_us, e2e_sum; int cap_n, sent_n, recv_n; uint64_t sent_bytes, recv_bytes;
    alnovia_video_statistics up, down;
    event_t q[256], cur; int qh, qn;
    alnovia_remote_media_listener media; alnovia_video_beauty_error_listener beauty_l;
} rt_t;

struct sink { uint32_t magic; rt_t *r; alnovia_video_format src, fmt; int has_audio; };

static _Thread_local char t_msg[256], t_sid[40], t_tid[40], t_uid[56];
static unsigned counter;
static const alnovia_encoding_config default_enc = { sizeof default_enc, -1, 0, 1 };

#define GET_RT(h) rt_t *r = handle_of(h, RT_MAGIC); if (!r) return fail(E_CONFIG, 0, "invalid realtime handle")
#define LOCK pthread_mutex_lock(&r->mu)
#define UNLOCK pthread_mutex_unlock(&r->mu)
#define LOCKED(...) do { LOCK; __VA_ARGS__; UNLOCK; } while (0)
#define GETTER(name, type, value) \
    API int name(intptr_t h, type *out) { GET_RT(h); NEED(out); LOCKED(*out = (value)); return 0; }
#define NEXT_ID() __atomic_add_fetch(&counter, 1, __ATOMIC_RELAXED)

static void swap_frame(frame_t **slot, frame_t *f) { frame_unref(*slot); *slot = f; }

static void timed_wait(rt_t *r, int64_t until)
{
    pthread_cond_timedwait(&r->cv, &r->mu, &(struct timespec){ until / 1000000, (until % 1000000) * 1000 });
}

/* ---- events (mu held) ---- */

static event_t *ev(rt_t *r, int type)
{
    if (r->qn == 256) r->qh = (r->qh + 1) % 256, r->qn--;
    event_t *e = &r->q[(r->qh + r->qn++) % 256];
    memset(e, 0, sizeof *e);
    e->e.type = type, e->e.state = r->state, e->e.quality = -1, e->reason = NO_REASON;
    e->e.session_ms = e->e.rtc_join_ms = e->e.publish_ms = e->e.first_frame_ms = e->e.total_ms = -1;
    strcpy(e->sid, r->sid), strcpy(e->tid, r->tid);
    return e;
}

static void set_state(rt_t *r, int state, int reason, int code, const char *msg, int api, int http)
{
    static const char *names[] = { "idle", "ready", "connecting", "connected", "generating", "disconnecting" };
    r->state = state;
    if (state == ST_IDLE) r->sid[0] = r->tid[0] = 0;
    event_t *e = ev(r, EV_STATE);
    e->reason = reason, e->e.code = code;
    if (reason == ALNOVIA_REASON_FAILURE) e->err = code, e->api = api, e->http = http;
    snprintf(e->msg, sizeof e->msg, "%s", msg ? msg : "");
    r->cur = *e;
    logf_(LOG_BUSINESS, 1, "session %s: %s%s%s", r->sid[0] ? r->sid : "-", names[state], msg ? ": " : "", msg ? msg : "");
    pthread_cond_broadcast(&r->cv);
}

static int out_event(alnovia_event_info *info, const event_t *e)
{
    memset(&info->event, 0, sizeof *info - offsetof(alnovia_event_info, event));
    strcpy(t_msg, e->msg), strcpy(t_sid, e->sid), strcpy(t_tid, e->tid);
    info->event = e->e;
    info->event.message = t_msg, info->event.session_id = t_sid, info->event.task_id = t_tid;
    info->reason = e->reason;
    info->error = (alnovia_error_info){ sizeof info->error, e->err, e->api, e->http };
    if (e->err) snprintf(info->error.message, sizeof info->error.message, "%s", e->msg);
    return 0;
}

API int alnovia_realtime_get_state_info(intptr_t h, alnovia_event_info *info)
{
    GET_RT(h);
    CHECK_SIZE(info);
    event_t e;
    LOCKED(e = r->cur, e.e.state = r->state);
    return out_event(info, &e);
}

API int alnovia_realtime_poll_event_info(intptr_t h, alnovia_event_info *info)
{
    GET_RT(h);
    CHECK_SIZE(info);
    event_t e;
    LOCK;
    if (!r->qn) { UNLOCK; return 1; }
    e = r->q[r->qh], r->qh = (r->qh + 1) % 256, r->qn--;
    UNLOCK;
    return out_event(info, &e);
}

/* ---- pictures ---- */

typedef struct { uint32_t w, h; int64_t t; int cam, mirror; } pattern_t;

/* The stand-in camera: colour bars, a white bar sweeping across every two seconds, a moving ramp. */
static void pattern(void *ctx, uint32_t x, uint32_t y, uint8_t rgb[3])
{
    static const uint8_t bars[8][3] = { { 235, 235, 235 }, { 235, 235, 16 }, { 16, 235, 235 }, { 16, 235, 16 },
                                        { 235, 16, 235 }, { 235, 16, 16 }, { 16, 16, 235 }, { 16, 16, 16 } };
    const pattern_t *p = ctx;
    if (p->mirror) x = p->w - 1 - x;
    uint32_t sweep = (uint32_t)((p->t / 1000 % 2000) * p->w / 2000);
    if (x >= sweep && x <= sweep + p->w / 32) memset(rgb, 255, 3);
    else if (y >= p->h * 3 / 4) memset(rgb, (int)((x * 256 / p->w + p->t / 10000) & 255), 3);
    else memcpy(rgb, bars[(x * 8 / p->w + (uint32_t)p->cam) % 8], 3);
}

typedef struct { const frame_t *src; uint32_t w, h; uint8_t tint[3]; int mix, b[4]; } generator_t;

/* The generated picture: the local frame scaled to the output, tinted by the reference image and
 * prompt, then touched up by the beauty strengths (in 1/256). Without tint or beauty it only scales. */
static void generate(void *ctx, uint32_t x, uint32_t y, uint8_t rgb[3])
{
    const generator_t *g = ctx;
    uint32_t sw = g->src->v.width, sx = (uint32_t)((uint64_t)x * sw / g->w), sy = (uint32_t)((uint64_t)y * g->src->v.height / g->h);
    uint8_t n[3];
    frame_rgb(g->src, sx, sy, rgb);
    if (!(g->mix | g->b[0] | g->b[1] | g->b[2] | g->b[3])) return;
    if (g->b[0]) frame_rgb(g->src, sx + 1 < sw ? sx + 1 : sx, sy, n);
    for (int i = 0; i < 3; i++) {
        int c = (rgb[i] * (256 - g->mix) + g->tint[i] * g->mix) >> 8;
        if (g->b[0]) c = (c * (512 - g->b[0]) + n[i] * g->b[0]) >> 9; /* smoothness */
        c += ((255 - c) * g->b[1] * 77) >> 16;                      /* lightening */
        c = (((c - 128) * (256 + g->b[2] * 77 / 256)) >> 8) + 128;   /* sharpness */
        if (!i) c += ((255 - c) * g->b[3] * 64) >> 16;              /* redness */
        rgb[i] = (uint8_t)(c < 0 ? 0 : c > 255 ? 255 : c);
    }
}

/* Bytes a frame costs on the wire: a base plus the share of its content that changed since the last one. */
static uint64_t coded_bytes(const frame_t *f, const frame_t *prev)
{
    size_t n = f->v.plane_sizes[0], changed = 0, samples = 0, total = f->v.plane_sizes[0] + f->v.plane_sizes[1] + f->v.plane_sizes[2];
    int comparable = prev && prev->v.plane_sizes[0] == n;
    for (size_t i = 0; i < n; i += 61, samples++) changed += !comparable || abs(f->v.planes[0][i] - prev->v.planes[0][i]) > 4;
    return 256 + total / 100 + (uint64_t)((double)changed / (samples ? samples : 1) * total / 12);
}

static void remote_size(const rt_t *r, uint32_t *w, uint32_t *h)
{
    static const double scale[6] = { 1, 1, 0.85, 0.7, 0.55, 0.4 }; /* L1 is the best quality, L5 the lowest */
    double W = r->fmt.width, H = r->fmt.height, a = r->m->align;
    if (!W) { *w = *h = 0; return; }
    gen_size(r->m, &W, &H);
    *w = (uint32_t)fmax(a, floor(W * scale[r->down_level] / a) * a);
    *h = (uint32_t)fmax(a, floor(H * scale[r->down_level] / a) * a);
}

/* ---- the worker (mu held, dropped around the heavy work and the listener calls) ---- */

static void deliver(rt_t *r, frame_t *f, const alnovia_error_info *beauty_error)
{
    pthread_mutex_lock(&r->lmu);
    if (f && r->media.on_frame) r->media.on_frame(r->media.user_data, (intptr_t)f);
    if (beauty_error && r->beauty_l.on_error) r->beauty_l.on_error(r->beauty_l.user_data, beauty_error);
    pthread_mutex_unlock(&r->lmu);
}

static void capture(rt_t *r, int64_t now)
{
    pattern_t p = { r->fmt.width, r->fmt.height, now, r->cam, r->mirror };
    uint64_t rev = r->local_rev;
    int64_t period = 1000000 / r->fmt.fps, t0;
    r->next_cap = r->next_cap && r->next_cap + period > now ? r->next_cap + period : now + period;
    UNLOCK;
    frame_t *f = frame_new(cameras[p.cam].pixel_format, p.w, p.h);
    frame_fill(f, pattern, &p);
    f->mirrored = p.mirror, f->v.timestamp_us = f->at = t0 = now_us();
    LOCK;
    if (r->source == SRC_CAMERA && r->local_rev == rev && r->cam == p.cam && r->fmt.width == p.w && r->fmt.height == p.h)
        swap_frame(&r->local, f), r->local_seq++, r->cap_n++, r->busy_us += t0 - now, pthread_cond_broadcast(&r->cv);
    else frame_unref(f);
}

static void enqueue_audio(rt_t *r, frame_t *a)
{
    if (r->audio_n == 32) frame_unref(r->audio_q[0]), memmove(r->audio_q, r->audio_q + 1, 31 * sizeof *r->audio_q), r->audio_n--;
    r->audio_q[r->audio_n++] = a;
    pthread_cond_broadcast(&r->cv);
}

static void microphone(rt_t *r, int64_t now)
{
    r->next_mic = r->next_mic && r->next_mic + 20000 > now ? r->next_mic + 20000 : now + 20000;
    frame_t *a = audio_new(48000, 1, 960);
    const device_t *d = &microphones[r->mic];
    double amp = d->gain * (0.6 + 0.4 * sin(now / 3e6 * 2 * M_PI));
    for (int i = 0; i < 960; i++, r->phase += 2 * M_PI * d->tone_hz / 48000)
        ((int16_t *)a->data)[i] = (int16_t)(32767 * amp * sin(r->phase));
    r->phase = fmod(r->phase, 2 * M_PI);
    enqueue_audio(r, a);
}

/* Measures the microphone level of queued audio and passes it on, at the remote volume, while generating. */
static void audio(rt_t *r, int64_t now)
{
    while (r->audio_n) {
        frame_t *a = r->audio_q[0], *out;
        memmove(r->audio_q, r->audio_q + 1, --r->audio_n * sizeof *r->audio_q);
        size_t n = a->a.samples_per_channel * a->a.channels;
        const int16_t *s = (const int16_t *)a->data;
        double sum = 0;
        for (size_t i = 0; i < n; i++) sum += (double)s[i] * s[i];
        int live = r->mic_on || r->source == SRC_EXTERNAL;
        if (live && now >= r->next_level)
            ev(r, EV_MIC)->e.code = (int)fmin(255, sqrt(sum / (n ? n : 1)) / 32768 * 255 * 4), r->next_level = now + 100000, r->mic_off_sent = 0;
        if (r->state == ST_GENERATING && live) {
            out = audio_new(a->a.sample_rate, a->a.channels, a->a.samples_per_channel);
            for (size_t i = 0; i < n; i++) ((int16_t *)out->data)[i] = (int16_t)(s[i] * r->volume);
            out->stream_id = r->remote_rev, out->pts = (alnovia_media_time){ (int64_t)r->audio_pts, (int32_t)a->a.sample_rate };
            r->audio_pts += a->a.samples_per_channel;
            UNLOCK;
            deliver(r, out, NULL);
            frame_unref(out);
            LOCK;
        }
        frame_unref(a);
    }
}

/* Sends the newest local frame (counting what it costs under the encoder limits) and, while
 * generating, computes and delivers the remote picture from it. */
static void process(rt_t *r, int64_t now)
{
    frame_t *f = frame_ref(r->local), *out;
    uint64_t fps = r->fmt.fps ? r->fmt.fps : 30, rev = r->remote_rev;
    r->done_seq = r->local_seq;
    if (r->state == ST_CONNECTED || r->state == ST_GENERATING) {
        uint64_t bytes = coded_bytes(f, r->last_sent), hi = r->enc.maximum_bitrate_kbps * 125ULL / fps, lo = r->enc.minimum_bitrate_kbps * 125ULL / fps;
        if (r->enc.maximum_bitrate_kbps > 0 && bytes > hi) bytes = hi;
        if (r->enc.minimum_bitrate_kbps > 0 && bytes < lo) bytes = lo;
        r->sent_n++, r->sent_bytes += r->up_level ? bytes * (uint64_t)(6 - r->up_level) / 5 : bytes;
        swap_frame(&r->last_sent, frame_ref(f));
        if (!r->t_publish) r->t_publish = now;
    }
    if (r->state != ST_GENERATING) { frame_unref(f); return; }
    const alnovia_realtime_video_beauty_options *b = &r->beauty;
    generator_t g = { f, 0, 0, { (uint8_t)r->ref_hash, (uint8_t)(r->ref_hash >> 8), (uint8_t)(r->ref_hash >> 16) },
                      r->ref_hash ? 96 : r->prompt_hash ? 48 : 0,
                      { (int)(b->smoothness * 256), (int)(b->lightening * 256), (int)(b->sharpness * 256), (int)(b->redness * 256) } };
    for (int i = 0; i < 3; i++) g.tint[i] ^= (uint8_t)(r->prompt_hash >> (8 * i));
    int no_beauty = !strcmp(r->m->id, "x2.1-flash"); /* this model has no beauty stage */
    int unsupported = r->beauty_on && no_beauty && r->beauty_told != r->beauty_rev, np = r->npoints, first = r->fresh;
    if (!r->beauty_on || no_beauty) memset(g.b, 0, sizeof g.b);
    if (r->face && g.b[0] < 77) g.b[0] = 77;
    if (unsupported) r->beauty_told = r->beauty_rev;
    remote_size(r, &g.w, &g.h);
    double pts[32][2];
    memcpy(pts, r->points, sizeof pts);
    UNLOCK;
    int64_t t0 = now_us(), done;
    frame_fill(out = frame_new(PIX_BGRA, g.w, g.h), generate, &g);
    for (int i = 0; i < np * 25; i++) { /* interaction points show as small white squares */
        long x = lround(pts[i / 25][0] * (g.w - 1)) + i % 5 - 2, y = lround(pts[i / 25][1] * (g.h - 1)) + i / 5 % 5 - 2;
        if (x >= 0 && y >= 0 && x < g.w && y < g.h) memset(out->data + (y * g.w + x) * 4, 255, 4);
    }
    out->stream_id = rev, out->discontinuous = first, out->v.timestamp_us = out->at = done = now_us();
    out->pts = (alnovia_media_time){ done, 1000000 }, out->dur = (alnovia_media_time){ (int64_t)(1000000 / fps), 1000000 };
    alnovia_error_info be = { sizeof be, E_UNSUPPORTED };
    snprintf(be.message, sizeof be.message, "model %s cannot apply beauty options", r->m->id);
    LOCK;
    int current = r->state == ST_GENERATING && r->remote_rev == rev;
    if (current) {
        swap_frame(&r->remote, frame_ref(out));
        r->content_rev++, r->recv_n++, r->fresh = 0, r->busy_us += done - t0, r->e2e_sum += done - f->at;
        r->recv_bytes += coded_bytes(out, r->last_recv);
        swap_frame(&r->last_recv, frame_ref(out));
        if (!r->timing_sent) {
            event_t *e = ev(r, EV_TIMING);
            e->e.session_ms = (r->t_session - r->t_connect) / 1e3, e->e.rtc_join_ms = (r->t_join - r->t_session) / 1e3;
            e->e.publish_ms = r->t_publish ? fmax(0, (r->t_publish - r->t_join) / 1e3) : -1;
            e->e.first_frame_ms = (done - r->t_gen) / 1e3, e->e.total_ms = (done - r->t_connect) / 1e3;
            r->timing_sent = 1;
        }
    }
    UNLOCK;
    if (current) deliver(r, out, unsupported ? &be : NULL);
    frame_unref(out), frame_unref(f);
    LOCK;
}

static int grade(double ratio) { return ratio >= 0.9 ? 1 : ratio >= 0.75 ? 2 : ratio >= 0.5 ? 3 : ratio >= 0.25 ? 4 : ratio > 0 ? 5 : 6; }

/* Closes a one-second window: statistics, network quality and the performance alarm from its counts. */
static void window(rt_t *r, int64_t now)
{
    double secs = (now - r->win_start) / 1e6, fps = r->fmt.fps, busy = r->busy_us / (secs * 1e6), rate = fps ? r->cap_n / secs / fps : 1;
    int connected = r->state == ST_CONNECTED || r->state == ST_GENERATING, generating = r->state == ST_GENERATING;
    int measured = r->source == SRC_CAMERA && r->src_since <= r->win_start; /* the camera ran the whole window */
    r->up = (alnovia_video_statistics){ sizeof r->up, connected, NULL, (int)r->fmt.width, (int)r->fmt.height,
        (int)lround(r->cap_n / secs), (int)lround(r->sent_n / secs), (int)lround(r->sent_n / secs), -1, -1,
        (int)(r->sent_bytes * 8 / 1000 / secs), 0, -1 };
    r->down = (alnovia_video_statistics){ sizeof r->down, generating && r->recv_n, NULL,
        r->last_recv ? (int)r->last_recv->v.width : 0, r->last_recv ? (int)r->last_recv->v.height : 0, -1, -1, -1,
        (int)lround(r->recv_n / secs), (int)lround(r->recv_n / secs), (int)(r->recv_bytes * 8 / 1000 / secs), 0,
        r->recv_n ? (int)(r->e2e_sum / r->recv_n / 1000) : -1 };
    if (connected) ev(r, EV_STATS)->e.direction = 0;
    if (generating) ev(r, EV_STATS)->e.direction = 1;
    if (connected && ++r->windows % 2 == 0) {
        event_t *e = ev(r, EV_NETWORK);
        e->e.quality = fps ? grade(r->sent_n / secs / fps) : 0, e->e.code = generating && fps ? grade(r->recv_n / secs / fps) : 0;
    }
    if (measured && !r->limited && (busy > 0.9 || rate < 0.8)) {
        event_t *e = ev(r, EV_PERF);
        e->e.code = 0, e->e.fps = (int)fmax(1, floor(r->cap_n / secs));
        e->e.width = (int)(r->fmt.width * 3 / 4 / 8 * 8), e->e.height = (int)(r->fmt.height * 3 / 4 / 8 * 8);
        r->limited = 1;
        logf_(LOG_PERFORMANCE, 2, "cannot keep %u fps at %ux%u: %d frames, %.0f%% busy", r->fmt.fps, r->fmt.width, r->fmt.height, r->cap_n, busy * 100);
    } else if (r->limited && (r->source != SRC_CAMERA || (busy < 0.7 && rate >= 0.95)))
        ev(r, EV_PERF)->e.code = 1, r->limited = 0;
    if (connected) logf_(LOG_PERFORMANCE, 1, "uplink %d fps %d kbps; downlink %d fps %d kbps", r->up.send_fps, r->up.bitrate_kbps, r->down.render_fps, r->down.bitrate_kbps);
    r->cap_n = r->sent_n = r->recv_n = 0, r->sent_bytes = r->recv_bytes = 0, r->busy_us = r->e2e_sum = 0, r->win_start = now;
}

static void *worker(void *arg)
{
    rt_t *r = arg;
    LOCK;
    for (r->win_start = now_us(); !r->stop;) {
        int64_t now = now_us(), next;
        int camera = r->source == SRC_CAMERA;
        if (camera && now >= r->next_cap) capture(r, now);
        if (camera && r->mic_on && now >= r->next_mic) microphone(r, now);
        if (r->audio_n) audio(r, now);
        if (!(r->mic_on || r->source == SRC_EXTERNAL) && !r->mic_off_sent) ev(r, EV_MIC)->e.code = -1, r->mic_off_sent = 1;
        if (r->local && r->local_seq != r->done_seq) process(r, now);
        if (now_us() - r->win_start >= 1000000) window(r, now_us());
        next = r->win_start + 1000000, camera = r->source == SRC_CAMERA;
        if (camera && r->next_cap < next) next = r->next_cap;
        if (camera && r->mic_on && r->next_mic < next) next = r->next_mic;
        if (!r->stop && !r->audio_n && !(r->local && r->local_seq != r->done_seq)) timed_wait(r, next);
    }
    UNLOCK;
    return NULL;
}

/* ---- lifetime ---- */

static void rt_unref(rt_t *r)
{
    if (__atomic_sub_fetch(&r->refs, 1, __ATOMIC_SEQ_CST)) return;
    frame_unref(r->local), frame_unref(r->last_sent), frame_unref(r->last_recv), frame_unref(r->remote);
    for (int i = 0; i < r->audio_n; i++) frame_unref(r->audio_q[i]);
    r->magic = 0;
    pthread_mutex_destroy(&r->mu), pthread_mutex_destroy(&r->lmu), pthread_cond_destroy(&r->cv);
    free(r);
}

API int alnovia_realtime_create_with_options(intptr_t client, const alnovia_realtime_options *o, intptr_t *out)
{
    if (!client_valid(client)) return fail(E_CONFIG, 0, "invalid client handle");
    CHECK_SIZE(o);
    const model_t *m = model_find(o->model);
    if (!m || !out) return fail(E_CONFIG, 0, "unknown model %s", o->model ? o->model : "(null)");
    rt_t *r = calloc(1, sizeof *r);
    r->magic = RT_MAGIC, r->refs = 1, r->m = m, r->volume = 1, r->mic_off_sent = 1, r->enc = default_enc;
    r->cur.e.type = EV_STATE, r->cur.reason = NO_REASON;
    pthread_condattr_t ca;
    pthread_condattr_init(&ca), pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&r->cv, &ca), pthread_mutex_init(&r->mu, NULL), pthread_mutex_init(&r->lmu, NULL);
    if (pthread_create(&r->thread, NULL, worker, r)) { free(r); return fail(-9, 0, "cannot start the session thread"); }
    logf_(LOG_BUSINESS, 1, "realtime session created for model %s (adaptive quality %s)", m->id, o->adaptive_quality_enabled ? "on" : "off");
    *out = (intptr_t)r;
    return 0;
}

static void stop_local(rt_t *r)
{
    if (r->source) logf_(LOG_BUSINESS, 1, "%s stopped", r->source == SRC_CAMERA ? "camera" : "external video");
    r->source = SRC_NONE, r->sink = NULL;
    swap_frame(&r->local, NULL);
    memset(&r->fmt, 0, sizeof r->fmt);
}

static void drop_session(rt_t *r, int reason, int code, const char *msg, int api, int http)
{
    set_state(r, ST_DISCONNECTING, NO_REASON, 0, NULL, 0, 0);
    swap_frame(&r->remote, NULL);
    r->npoints = 0;
    set_state(r, ST_IDLE, reason, code, msg, api, http);
}

API int alnovia_realtime_close(intptr_t h)
{
    GET_RT(h);
    LOCK;
    r->epoch++;
    if (r->state != ST_IDLE) drop_session(r, ALNOVIA_REASON_NORMAL, 0, NULL, 0, 0);
    stop_local(r);
    pthread_cond_broadcast(&r->cv);
    UNLOCK;
    return 0;
}

API void alnovia_realtime_destroy(intptr_t h)
{
    rt_t *r = handle_of(h, RT_MAGIC);
    if (!r) return;
    alnovia_realtime_close(h);
    LOCKED(r->stop = 1, pthread_cond_broadcast(&r->cv));
    pthread_join(r->thread, NULL);
    pthread_mutex_lock(&r->lmu);
    alnovia_remote_media_listener media = r->media;
    alnovia_video_beauty_error_listener beauty = r->beauty_l;
    memset(&r->media, 0, sizeof r->media), memset(&r->beauty_l, 0, sizeof r->beauty_l);
    pthread_mutex_unlock(&r->lmu);
    if (media.release) media.release(media.user_data);
    if (beauty.release) beauty.release(beauty.user_data);
    logf_(LOG_BUSINESS, 1, "realtime session destroyed");
    rt_unref(r);
}

/* ---- local media ---- */

static int check_format(alnovia_video_format *f, const model_t *m)
{
    if (!f->width && !f->height) *f = m->camera;
    if (!f->fps) f->fps = m->camera.fps;
    if (f->width < 16 || f->height < 16 || f->width > 4096 || f->height > 4096 || f->fps > 120)
        return fail(E_CONFIG, 0, "format %ux%u@%u is outside 16..4096 pixels and 1..120 fps", f->width, f->height, f->fps);
    return 0;
}

static int check_encoding(const alnovia_encoding_config *e)
{
    if (!e) return 0;
    CHECK_SIZE(e);
    if (e->minimum_bitrate_kbps < -1 || e->maximum_bitrate_kbps < 0 || e->preference < 0 || e->preference > 2 ||
        (e->maximum_bitrate_kbps > 0 && e->minimum_bitrate_kbps > e->maximum_bitrate_kbps))
        return fail(E_CONFIG, 0, "invalid encoding %d..%d kbps, preference %d", e->minimum_bitrate_kbps, e->maximum_bitrate_kbps, e->preference);
    return 0;
}

API int alnovia_realtime_create_local_camera_stream_with_encoding(intptr_t h, const alnovia_local_camera_options *o,
                                                                  const alnovia_encoding_config *enc)
{
    GET_RT(h);
    CHECK_SIZE(o);
    alnovia_video_format f = o->video_format;
    int cam = device_index(0, o->device_id), mic = device_index(1, o->microphone == 2 ? o->microphone_device_id : NULL), rc;
    if ((rc = check_format(&f, r->m)) || (rc = check_encoding(enc))) return rc;
    if (o->microphone < 0 || o->microphone > 2) return fail(E_CONFIG, 0, "microphone mode %d is not 0, 1 or 2", o->microphone);
    if (cam < 0) return fail(E_MEDIA, 0, "there is no camera %s", o->device_id);
    if (mic < 0) return fail(E_MEDIA, 0, "there is no microphone %s", o->microphone_device_id);
    LOCK;
    unsigned epoch = r->epoch;
    stop_local(r);
    r->source = SRC_CAMERA, r->cam = cam, r->mirror = o->mirror != 0, r->fmt = f, r->local_rev = ++r->revs;
    r->enc = enc ? *enc : default_enc, r->mic_on = o->microphone != 0, r->mic = mic;
    r->next_cap = r->src_since = now_us() + 20000; /* the device warms up before its first frame */
    pthread_cond_broadcast(&r->cv);
    while (!r->local && r->epoch == epoch && r->source == SRC_CAMERA) timed_wait(r, now_us() + 10000);
    rc = r->epoch != epoch ? E_CANCELLED : r->local ? 0 : E_STATE;
    UNLOCK;
    if (rc) return fail(rc, 0, rc == E_CANCELLED ? "opening the camera was cancelled by close" : "the camera was replaced while opening");
    logf_(LOG_BUSINESS, 1, "camera %s opened at %ux%u@%u%s", cameras[cam].id, f.width, f.height, f.fps, o->mirror ? " mirrored" : "");
    return 0;
}

static int camera_change(rt_t *r, int cam, const alnovia_video_format *f, const alnovia_encoding_config *enc)
{
    int ok;
    LOCKED(if ((ok = r->source == SRC_CAMERA)) {
        if (cam >= 0) r->cam = cam;
        if (f) r->fmt = *f;
        if (enc) r->enc = *enc;
        r->next_cap = 0, r->src_since = now_us();
    });
    if (!ok) return fail(E_STATE, 0, "no camera stream is running");
    if (cam >= 0) logf_(LOG_BUSINESS, 1, "switched to camera %s", cameras[cam].id);
    if (f) logf_(LOG_BUSINESS, 1, "camera format changed to %ux%u@%u", f->width, f->height, f->fps);
    return 0;
}

API int alnovia_realtime_switch_camera(intptr_t h, const char *id)
{
    GET_RT(h);
    int cam = id ? device_index(0, id) : -1;
    return cam < 0 ? fail(E_MEDIA, 0, "there is no camera %s", id ? id : "(null)") : camera_change(r, cam, NULL, NULL);
}

static const uint32_t presets[10][2] = { { 1920, 1080 }, { 1080, 1920 }, { 1408, 1408 }, { 1152, 1536 }, { 1536, 1152 },
                                         { 704, 1280 }, { 1280, 704 }, { 960, 960 }, { 1024, 768 }, { 768, 1024 } };

API int alnovia_realtime_update_camera_format_with_encoding(intptr_t h, const alnovia_video_format *f, const alnovia_encoding_config *enc)
{
    GET_RT(h);
    if (!f || !f->width || !f->height) return fail(E_CONFIG, 0, "a camera format needs a size");
    alnovia_video_format v = *f;
    int rc = check_format(&v, r->m);
    return rc ? rc : (rc = check_encoding(enc)) ? rc : camera_change(r, -1, &v, enc);
}

API int alnovia_realtime_update_camera_preset(intptr_t h, int32_t preset)
{
    GET_RT(h);
    if (preset < 1 || preset > 10) return fail(E_CONFIG, 0, "camera preset %d is not 1..10", preset);
    alnovia_video_format f = { presets[preset - 1][0], presets[preset - 1][1], 0 };
    int listed = 0;
    for (int i = 0; i < 5; i++) listed |= r->m->formats[i].width == f.width && r->m->formats[i].height == f.height;
    if (!listed) return fail(E_UNSUPPORTED, 0, "model %s has no %ux%u format", r->m->id, f.width, f.height);
    LOCKED(f.fps = r->fmt.fps ? r->fmt.fps : 30);
    return camera_change(r, -1, &f, NULL);
}

API int alnovia_realtime_get_camera_format(intptr_t h, alnovia_video_format *f, int32_t *preset)
{
    GET_RT(h);
    NEED(f && preset);
    int camera;
    LOCKED(camera = r->source == SRC_CAMERA, *f = camera ? r->fmt : (alnovia_video_format){ 0 });
    *preset = 0;
    for (int i = 0; i < 10 && camera; i++)
        if (presets[i][0] == f->width && presets[i][1] == f->height) *preset = i + 1;
    return camera ? 0 : 1;
}

GETTER(alnovia_realtime_get_format, alnovia_video_format, r->fmt)
GETTER(alnovia_realtime_get_local_stream_revision, uint64_t, r->local_rev)
GETTER(alnovia_realtime_get_microphone_enabled, int32_t, r->mic_on)
GETTER(alnovia_realtime_get_remote_volume, float, r->volume)

API int alnovia_realtime_get_encoding(intptr_t h, alnovia_encoding_config *e)
{
    GET_RT(h);
    CHECK_SIZE(e);
    LOCKED(*e = r->enc);
    return 0;
}

API int alnovia_realtime_complete_camera_preview(intptr_t h, uint64_t rev)
{
    GET_RT(h);
    int ok;
    LOCKED(ok = r->source == SRC_CAMERA && r->local_rev == rev);
    if (!ok) return fail(E_STATE, 0, "local stream %llu is not the running camera", (unsigned long long)rev);
    logf_(LOG_BUSINESS, 1, "camera preview of stream %llu is visible", (unsigned long long)rev);
    return 0;
}

static int stop_source(intptr_t h, int source) { GET_RT(h); LOCKED(if (r->source == source) stop_local(r)); return 0; }
API int alnovia_realtime_stop_local_camera_stream(intptr_t h) { return stop_source(h, SRC_CAMERA); }
API int alnovia_realtime_stop_external_video_stream(intptr_t h) { return stop_source(h, SRC_EXTERNAL); }

API int alnovia_realtime_set_microphone_enabled(intptr_t h, int32_t enabled)
{
    GET_RT(h);
    LOCKED(r->mic_on = enabled != 0);
    logf_(LOG_BUSINESS, 1, "microphone %s", enabled ? "enabled" : "disabled");
    return 0;
}

API int alnovia_realtime_switch_microphone(intptr_t h, const char *id)
{
    GET_RT(h);
    int mic = id ? device_index(1, id) : -1;
    if (mic < 0) return fail(E_MEDIA, 0, "there is no microphone %s", id ? id : "(null)");
    LOCKED(r->mic = mic);
    logf_(LOG_BUSINESS, 1, "switched to microphone %s", id);
    return 0;
}

/* ---- frames out ---- */

static frame_t *track_frame(rt_t *r, int local, uint64_t rev)
{
    return local ? (rev == r->local_rev ? frame_ref(r->local) : NULL) : (rev == r->remote_rev ? frame_ref(r->remote) : NULL);
}

API int alnovia_realtime_acquire_stream_frame(intptr_t h, int32_t local, uint64_t rev, intptr_t *frame)
{
    GET_RT(h);
    NEED(frame);
    LOCKED(*frame = (intptr_t)track_frame(r, local, rev));
    return 0;
}

API int alnovia_realtime_acquire_result_video_frame(intptr_t h, uint64_t rev, uint64_t *content_rev, intptr_t *frame)
{
    GET_RT(h);
    NEED(frame && content_rev);
    LOCKED(*frame = (intptr_t)track_frame(r, 0, rev), *content_rev = r->content_rev);
    return 0;
}

/* Status 0 with the format of a live track, 1 when the track has no format (yet). */
API int alnovia_realtime_get_video_track_info(intptr_t h, int32_t local, uint64_t rev, alnovia_video_format *f,
                                              alnovia_encoding_config *enc, intptr_t *camera)
{
    GET_RT(h);
    NEED(f);
    if (enc) CHECK_SIZE(enc);
    int ok;
    LOCK;
    ok = local ? rev == r->local_rev && r->source : rev == r->remote_rev && r->state == ST_GENERATING;
    *f = local ? r->fmt : (alnovia_video_format){ 0, 0, r->fmt.fps };
    if (!local && ok) remote_size(r, &f->width, &f->height);
    if (enc) *enc = local ? r->enc : default_enc;
    if (camera) *camera = local && r->source == SRC_CAMERA ? r->cam : -1;
    UNLOCK;
    return !ok;
}

/* ---- session ---- */

static int wait_phase(rt_t *r, int ms, cancel_fn cancel, void *ud, unsigned epoch)
{
    for (int64_t end = now_us() + ms * 1000LL;;) {
        if (cancel && cancel((intptr_t)ud)) return E_CANCELLED;
        int64_t now;
        int gone;
        LOCKED(now = now_us(), gone = r->epoch != epoch; if (!gone && now < end) timed_wait(r, end < now + 5000 ? end : now + 5000));
        if (gone) return E_CANCELLED;
        if (now >= end) return 0;
    }
}

/* Connecting → Connected in two timed phases (session request, RTC join); cancel or close ends it in Idle. */
static int connect_session(rt_t *r, uint64_t local_rev, cancel_fn cancel, void *ud)
{
    LOCK;
    int busy = r->state == ST_CONNECTING || r->state == ST_DISCONNECTING, rc;
    if (!r->source || local_rev != r->local_rev || busy) {
        UNLOCK;
        return fail(E_STATE, 0, busy ? "another connect is running" : "local stream %llu is not the current local media", (unsigned long long)local_rev);
    }
    if (r->state != ST_IDLE) { UNLOCK; return 0; }
    unsigned epoch = r->epoch;
    r->t_connect = now_us(), r->t_publish = 0, r->timing_sent = 0, r->windows = 0;
    set_state(r, ST_CONNECTING, NO_REASON, 0, NULL, 0, 0);
    UNLOCK;
    if (!(rc = wait_phase(r, 20, cancel, ud, epoch))) {
        int64_t t;
        LOCKED(t = r->t_session = now_us(),
               snprintf(r->sid, sizeof r->sid, "sess-%016llx", (unsigned long long)fnv(&t, sizeof t, fnv(r->m->id, 4, FNV0 + NEXT_ID()))));
        rc = wait_phase(r, 20, cancel, ud, epoch);
    }
    LOCK;
    if (r->epoch != epoch) rc = E_CANCELLED;
    else if (rc) drop_session(r, ALNOVIA_REASON_FAILURE, E_CANCELLED, "the connect was cancelled", 0, 0);
    else r->t_join = now_us(), r->remote_rev = ++r->revs, r->content_rev = 0, set_state(r, ST_CONNECTED, NO_REASON, 0, NULL, 0, 0);
    UNLOCK;
    return rc ? fail(rc, 0, "the connect was cancelled") : 0;
}

API int alnovia_realtime_connect_stream_cancellable(intptr_t h, uint64_t local_rev, uint64_t *remote_rev, cancel_fn cancel, void *ud)
{
    GET_RT(h);
    NEED(remote_rev);
    int rc = connect_session(r, local_rev, cancel, ud);
    LOCKED(*remote_rev = r->remote_rev);
    return rc;
}

/* The reference is an uploaded object (by url or key) or a local file, and must be an image. */
static int load_reference(const char *name, uint64_t *hash)
{
    uint8_t *data = NULL;
    size_t n = 0;
    FILE *f;
    if (object_lookup(name, &data, &n)) {
        if (!(f = fopen(name, "rb"))) return fail(E_DOWNLOAD, 404, "the reference image %s was not found", name);
        n = fread(data = malloc(16 << 20), 1, 16 << 20, f);
        fclose(f);
    }
    int image = image_kind(data, n);
    *hash = fnv(data, n, FNV0) | 1;
    free(data);
    return image ? 0 : fail(E_MEDIA, 0, "the reference %s is not an image", name);
}

static void apply_context(rt_t *r, uint64_t ref, uint64_t prompt, int face)
{
    r->ref_hash = ref, r->prompt_hash = prompt, r->face = face, r->npoints = 0, r->done_seq = 0, r->fresh = 1;
    snprintf(r->tid, sizeof r->tid, "task-%08x", (unsigned)fnv(&ref, 8, prompt + NEXT_ID()));
    set_state(r, ST_GENERATING, NO_REASON, 0, NULL, 0, 0);
}

API int alnovia_realtime_start_generation_cancellable(intptr_t h, uint64_t local_rev, const alnovia_generation_context *ctx,
                                                      int32_t face, uint64_t *remote_rev, int32_t update_only,
                                                      cancel_fn cancel, void *ud)
{
    GET_RT(h);
    if (ctx) CHECK_SIZE(ctx);
    NEED(remote_rev);
    uint64_t ref = 0, prompt = ctx && ctx->prompt && *ctx->prompt ? fnv(ctx->prompt, strlen(ctx->prompt), FNV0) : 0;
    int rc = ctx && ctx->reference_path && *ctx->reference_path ? load_reference(ctx->reference_path, &ref) : 0, ok;
    if (rc) return rc;
    if (update_only || !local_rev) {
        LOCKED(if ((ok = r->state == ST_GENERATING)) apply_context(r, ref, prompt, face != 0), *remote_rev = r->remote_rev);
        return ok ? 0 : fail(E_STATE, 0, "no generation is running");
    }
    if ((rc = connect_session(r, local_rev, cancel, ud))) return rc;
    unsigned epoch;
    LOCKED(epoch = r->epoch);
    rc = wait_phase(r, 20, cancel, ud, epoch); /* the generator loads the reference */
    LOCK;
    if (!rc && (r->epoch != epoch || r->state < ST_CONNECTED)) rc = E_CANCELLED;
    if (!rc) r->t_gen = now_us(), apply_context(r, ref, prompt, face != 0), *remote_rev = r->remote_rev;
    UNLOCK;
    return rc ? fail(rc, 0, "starting the generation was cancelled") : 0;
}

static int end_session(intptr_t h, int reason, int code, const char *msg, int api, int http)
{
    GET_RT(h);
    int idle;
    LOCKED(if (!(idle = r->state == ST_IDLE)) drop_session(r, reason, code, msg, api, http));
    return idle ? fail(E_STATE, 0, "the session is not connected") : 0;
}

API int alnovia_realtime_disconnect(intptr_t h) { return end_session(h, ALNOVIA_REASON_NORMAL, 0, NULL, 0, 0); }

API int alnovia_realtime_disconnect_with_reason(intptr_t h, int32_t reason)
{
    if (reason != ALNOVIA_REASON_NORMAL && reason != ALNOVIA_REASON_ORIENTATION_CHANGED)
        return fail(E_CONFIG, 0, "disconnect reason %d is not normal or orientation change", reason);
    return end_session(h, reason, 0, NULL, 0, 0);
}

API int alnovia_realtime_disconnect_with_error(intptr_t h, int32_t code, const char *msg, int32_t api, int32_t http)
{
    return end_session(h, ALNOVIA_REASON_FAILURE, code, msg ? msg : "", api, http);
}

/* Touch points are mapped from the view into the video (fit or fill, mirrored) and drawn on the result. */
API int alnovia_realtime_submit_stream_interaction(intptr_t h, uint64_t rev, const alnovia_interaction_frame *f, int32_t mirrored)
{
    GET_RT(h);
    CHECK_SIZE(f);
    if ((f->point_count && !f->points) || !(f->view_width > 0) || !(f->view_height > 0) || !f->video_width || !f->video_height)
        return fail(E_CONFIG, 0, "an interaction needs points, a view size and a video size");
    double W = f->video_width, H = f->video_height, vw = f->view_width, vh = f->view_height;
    double s = f->content_mode ? fmax(vw / W, vh / H) : fmin(vw / W, vh / H);
    int ok;
    LOCK;
    ok = r->state == ST_GENERATING && rev == r->remote_rev;
    for (size_t i = 0; ok && i < f->point_count; i++) {
        double x = (f->points[i].x - (vw - W * s) / 2) / s / W, y = (f->points[i].y - (vh - H * s) / 2) / s / H;
        if (r->npoints == 32) memmove(r->points, r->points + 1, sizeof r->points - sizeof *r->points), r->npoints--;
        r->points[r->npoints][0] = fmin(1, fmax(0, mirrored ? 1 - x : x)), r->points[r->npoints++][1] = fmin(1, fmax(0, y));
    }
    UNLOCK;
    return ok ? 0 : fail(E_STATE, 0, "remote stream %llu is not generating", (unsigned long long)rev);
}

/* ---- quality, volume, beauty, listeners ---- */

static int set_level(intptr_t h, int level, int direction)
{
    GET_RT(h);
    if (level < 1 || level > 5) return fail(E_CONFIG, 0, "quality level %d is not 1..5", level);
    LOCKED(*(direction ? &r->down_level : &r->up_level) = level, ev(r, EV_QUALITY)->e.direction = direction);
    logf_(LOG_BUSINESS, 1, "%s quality level L%d", direction ? "downlink" : "uplink", level);
    return 0;
}

API int alnovia_realtime_set_uplink_quality_level(intptr_t h, int32_t level) { return set_level(h, level, 0); }
API int alnovia_realtime_set_downlink_quality_level(intptr_t h, int32_t level) { return set_level(h, level, 1); }

API int alnovia_realtime_get_quality(intptr_t h, alnovia_quality_status *q)
{
    GET_RT(h);
    CHECK_SIZE(q);
    LOCKED(q->uplink_level = r->up_level, q->downlink_level = r->down_level);
    return 0;
}

API int alnovia_realtime_get_video_statistics(intptr_t h, int32_t direction, alnovia_video_statistics *st)
{
    GET_RT(h);
    CHECK_SIZE(st);
    if (direction != 0 && direction != 1) return fail(E_CONFIG, 0, "direction %d is not 0 or 1", direction);
    LOCKED(*st = direction ? r->down : r->up, st->available &= r->state == ST_CONNECTED || r->state == ST_GENERATING,
           snprintf(t_uid, sizeof t_uid, "generator-%s", r->sid));
    st->struct_size = sizeof *st, st->user_id = direction ? t_uid : NULL;
    return 0;
}

API int alnovia_realtime_set_remote_volume(intptr_t h, float volume)
{
    GET_RT(h);
    if (!(volume >= 0 && volume <= 1)) return fail(E_CONFIG, 0, "volume %g is not 0..1", volume);
    LOCKED(r->volume = volume);
    return 0;
}

API int alnovia_realtime_set_remote_video_beauty(intptr_t h, const alnovia_realtime_video_beauty_options *o)
{
    GET_RT(h);
    if (o) {
        CHECK_SIZE(o);
        if (!(o->smoothness >= 0 && o->smoothness <= 1 && o->lightening >= 0 && o->lightening <= 1 &&
              o->sharpness >= 0 && o->sharpness <= 1 && o->redness >= 0 && o->redness <= 1))
            return fail(E_CONFIG, 0, "beauty strengths must be 0..1");
    }
    LOCKED(r->beauty_on = o != NULL, r->beauty_rev++; if (o) r->beauty = *o);
    return 0;
}

/* Swaps a listener under lmu, so no callback of the old one runs after its release. */
#define SET_LISTENER(field, l, callback) \
    GET_RT(h); \
    if (l) { CHECK_SIZE(l); if (!(l)->callback) return fail(E_CONFIG, 0, #callback " is null"); } \
    pthread_mutex_lock(&r->lmu); \
    __typeof__(r->field) old = r->field; \
    if (l) r->field = *(l); else memset(&r->field, 0, sizeof r->field); \
    pthread_mutex_unlock(&r->lmu); \
    if (old.release) old.release(old.user_data); \
    return 0

API int alnovia_realtime_set_remote_media_frame_listener(intptr_t h, const alnovia_remote_media_listener *l) { SET_LISTENER(media, l, on_frame); }
API int alnovia_realtime_set_remote_video_beauty_error_listener(intptr_t h, const alnovia_video_beauty_error_listener *l) { SET_LISTENER(beauty_l, l, on_error); }

/* ---- external source ---- */

static int sink_current(sink_t *s) { return !s->r->stop && s->r->sink == s && s->r->source == SRC_EXTERNAL; }
#define GET_SINK(h) sink_t *s = handle_of(h, SINK_MAGIC); if (!s) return fail(E_CONFIG, 0, "invalid sink handle"); rt_t *r = s->r

API int alnovia_realtime_create_external_video_stream_with_encoding(intptr_t h, const alnovia_external_media_config *c,
    const alnovia_video_format *processing, alnovia_video_format *resolved, intptr_t *out, const alnovia_encoding_config *enc)
{
    GET_RT(h);
    CHECK_SIZE(c);
    NEED(resolved && out);
    alnovia_video_format src = c->video_format, f = processing ? *processing : src;
    int rc;
    uint32_t a = r->m->align;
    if (!src.width || !src.height) return fail(E_CONFIG, 0, "the source format needs a size");
    if (!f.fps) f.fps = src.fps;
    if ((rc = check_format(&src, r->m)) || (rc = check_format(&f, r->m)) || (rc = check_encoding(enc))) return rc;
    f.width = f.width < a ? a : f.width - f.width % a, f.height = f.height < a ? a : f.height - f.height % a;
    sink_t *s = malloc(sizeof *s);
    *s = (sink_t){ SINK_MAGIC, r, src, f, c->has_audio != 0 };
    __atomic_add_fetch(&r->refs, 1, __ATOMIC_SEQ_CST);
    LOCKED(stop_local(r), r->source = SRC_EXTERNAL, r->sink = s, r->fmt = f, r->local_rev = ++r->revs, r->enc = enc ? *enc : default_enc);
    logf_(LOG_BUSINESS, 1, "external video %ux%u processed at %ux%u@%u%s", src.width, src.height, f.width, f.height, f.fps, s->has_audio ? " with audio" : "");
    *resolved = f, *out = (intptr_t)s;
    return 0;
}

API int alnovia_external_frame_sink_complete_startup(intptr_t h)
{
    GET_SINK(h);
    int ok;
    LOCKED(ok = sink_current(s));
    if (!ok) return fail(E_STATE, 0, "the external source is no longer the local media");
    logf_(LOG_BUSINESS, 1, "external source started");
    return 0;
}

API int alnovia_external_frame_sink_is_requesting_frames(intptr_t h, int32_t *requesting)
{
    GET_SINK(h);
    NEED(requesting);
    LOCKED(*requesting = sink_current(s));
    return 0;
}

/* Copies a pushed frame (scaled to the processing format) in as the newest local frame. */
API int alnovia_external_frame_sink_push_video_frame(intptr_t h, const alnovia_video_frame *v)
{
    GET_SINK(h);
    CHECK_SIZE(v);
    if (v->pixel_format < PIX_BGRA || v->pixel_format > PIX_I420 || v->width != s->src.width || v->height != s->src.height)
        return fail(E_CONFIG, 0, "frame %ux%u (format %d) does not match the source %ux%u", v->width, v->height, v->pixel_format, s->src.width, s->src.height);
    frame_t *f = frame_new(v->pixel_format, v->width, v->height), *scaled;
    for (int i = 0; i < (v->pixel_format == PIX_BGRA ? 1 : v->pixel_format == PIX_NV12 ? 2 : 3); i++) {
        size_t rows = i ? (v->height + 1) / 2 : v->height, row = f->v.strides[i];
        if (!v->planes[i] || v->strides[i] < row || v->plane_sizes[i] < v->strides[i] * (rows - 1) + row) {
            frame_unref(f);
            return fail(E_CONFIG, 0, "plane %d is too small for %ux%u", i, v->width, v->height);
        }
        for (size_t y = 0; y < rows; y++) memcpy(f->v.planes[i] + y * row, v->planes[i] + y * v->strides[i], row);
    }
    if (f->v.width != s->fmt.width || f->v.height != s->fmt.height) {
        generator_t g = { f, s->fmt.width, s->fmt.height };
        frame_fill(scaled = frame_new(v->pixel_format, g.w, g.h), generate, &g);
        frame_unref(f), f = scaled;
    }
    f->v.timestamp_us = v->timestamp_us, f->at = now_us();
    int ok;
    LOCKED(if ((ok = sink_current(s))) swap_frame(&r->local, f), r->local_seq++, r->cap_n++, pthread_cond_broadcast(&r->cv));
    if (!ok) frame_unref(f);
    return 0;
}

static const int sample_size[5] = { 2, 4, 3, 4, 8 }; /* pcm16, float32, pcm24, pcm32, float64; 5..9 are planar */

static double sample_at(int fmt, const uint8_t *d, uint32_t ch, uint32_t spc, uint32_t c, uint32_t i)
{
    const uint8_t *p = d + (fmt >= 5 ? (size_t)c * spc + i : (size_t)i * ch + c) * sample_size[fmt % 5];
    int16_t s16; float f32; int32_t s32; double f64;
    switch (fmt % 5) {
    case 0: return memcpy(&s16, p, 2), s16 / 32768.0;
    case 1: return memcpy(&f32, p, 4), f32;
    case 2: return (int32_t)((uint32_t)p[0] << 8 | (uint32_t)p[1] << 16 | (uint32_t)p[2] << 24) / 2147483648.0;
    case 3: return memcpy(&s32, p, 4), s32 / 2147483648.0;
    default: return memcpy(&f64, p, 8), f64;
    }
}

/* Converts pushed audio of any sample format to interleaved PCM16 for the level meter and the remote side. */
API int alnovia_external_frame_sink_push_audio_frame(intptr_t h, const alnovia_external_audio_frame *a)
{
    GET_SINK(h);
    CHECK_SIZE(a);
    if (!s->has_audio) return fail(E_STATE, 0, "the external source was created without audio");
    if (a->sample_format < 0 || a->sample_format > 9 || !a->sample_rate || !a->channels || a->channels > 8 || !a->samples_per_channel ||
        !a->data || a->data_size < (size_t)a->samples_per_channel * a->channels * sample_size[a->sample_format % 5])
        return fail(E_CONFIG, 0, "audio frame of %u samples x %u channels does not fit its %zu bytes", a->samples_per_channel, a->channels, a->data_size);
    frame_t *f = audio_new(a->sample_rate, a->channels, a->samples_per_channel);
    for (uint32_t i = 0; i < a->samples_per_channel * a->channels; i++)
        ((int16_t *)f->data)[i] = (int16_t)lrint(fmax(-1, fmin(1, sample_at(a->sample_format, a->data, a->channels,
                                                  a->samples_per_channel, i % a->channels, i / a->channels))) * 32767);
    int ok;
    LOCKED(if ((ok = sink_current(s))) enqueue_audio(r, f));
    if (!ok) frame_unref(f);
    return 0;
}

API int alnovia_external_frame_sink_report_error(intptr_t h, const alnovia_error_info *e)
{
    GET_SINK(h);
    CHECK_SIZE(e);
    char msg[256];
    snprintf(msg, sizeof msg, "%.*s", (int)strnlen(e->message, sizeof e->message), e->message);
    logf_(LOG_BUSINESS, 3, "external source failed (%d): %s", e->code, msg);
    LOCK;
    if (sink_current(s)) { /* a failed source no longer feeds the stream: it stops asking for frames */
        event_t *x = ev(r, EV_ERROR);
        x->e.code = x->err = e->code;
        snprintf(x->msg, sizeof x->msg, "%s", msg);
        stop_local(r);
    }
    UNLOCK;
    return 0;
}

API void alnovia_external_frame_sink_release(intptr_t h)
{
    sink_t *s = handle_of(h, SINK_MAGIC);
    if (!s) return;
    rt_t *r = s->r;
    LOCKED(if (sink_current(s)) stop_local(r));
    s->magic = 0;
    free(s);
    rt_unref(r);
}
