/* Stand-in for Windows "winmm.dll" (waveIn* recording API) on Linux, built as libwinmm.so.
 * Input device 0 plays the 16-bit PCM WAV named by LIVECOACH_WINMM_WAV, converted to the format the
 * caller opens (mono mix, linear resampling), into the caller's queued buffers in real time and
 * hands each filled buffer back through the CALLBACK_FUNCTION callback (WIM_DATA). After the file
 * ends the device delivers silence, like a quiet microphone. No variable or no readable file means
 * no input device. Build: gcc -shared -fPIC -o libwinmm.so winmm.c -lpthread */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WIM_OPEN 0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA 0x3C0
#define WHDR_DONE 1u
#define WHDR_PREPARED 2u
#define WHDR_INQUEUE 0x10u

typedef struct { uint16_t tag, channels; uint32_t rate, avgBytes; uint16_t blockAlign, bits, cbSize; } WAVEFORMATEX;
typedef struct WAVEHDR { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WAVEHDR *next; uintptr_t reserved; } WAVEHDR;
typedef void (*WaveInProc)(void *handle, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

typedef struct {
    WaveInProc callback; uintptr_t instance; WAVEFORMATEX format;
    int16_t *samples; size_t count; double position, step; /* source samples (mono), read position */
    WAVEHDR *queue; pthread_mutex_t lock; pthread_t thread; int running;
} Device;

/* Reads a 16-bit PCM WAV into mono samples; returns 0 on failure. */
static int load_wav(const char *path, int16_t **out, size_t *count, uint32_t *rate) {
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    char id[4]; uint32_t size; uint16_t channels = 0, bits = 0, tag = 0; int ok = 0;
    if (fread(id, 1, 4, f) != 4 || memcmp(id, "RIFF", 4) || fread(&size, 4, 1, f) != 1 || fread(id, 1, 4, f) != 4 || memcmp(id, "WAVE", 4)) { fclose(f); return 0; }
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        long next = ftell(f) + size + (size & 1);
        if (!memcmp(id, "fmt ", 4)) {
            if (fread(&tag, 2, 1, f) != 1 || fread(&channels, 2, 1, f) != 1 || fread(rate, 4, 1, f) != 1) break;
            fseek(f, 6, SEEK_CUR);
            if (fread(&bits, 2, 1, f) != 1) break;
        } else if (!memcmp(id, "data", 4) && tag == 1 && bits == 16 && channels > 0) {
            int16_t *raw = malloc(size ? size : 2);
            size_t frames = fread(raw, 1, size, f) / (2u * channels);
            *out = malloc((frames ? frames : 1) * sizeof(int16_t));
            for (size_t i = 0; i < frames; i++) {
                long sum = 0;
                for (int c = 0; c < channels; c++) sum += raw[i * channels + c];
                (*out)[i] = (int16_t)(sum / channels);
            }
            free(raw); *count = frames; ok = 1; break;
        }
        fseek(f, next, SEEK_SET);
    }
    fclose(f);
    return ok;
}

static int16_t next_sample(Device *d) {
    size_t i = (size_t)d->position;
    if (i + 1 >= d->count) return 0; /* past the end: silence */
    double frac = d->position - i, v = d->samples[i] * (1 - frac) + d->samples[i + 1] * frac;
    d->position += d->step;
    return (int16_t)v;
}

static double now_seconds(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* Fills one queued buffer per buffer-duration of wall time; audio for a period with no queued buffer is dropped. */
static void *run(void *arg) {
    Device *d = arg;
    double due = now_seconds();
    for (;;) {
        pthread_mutex_lock(&d->lock);
        WAVEHDR *h = d->queue;
        uint32_t length = h ? h->length : d->format.avgBytes / 10;
        pthread_mutex_unlock(&d->lock);
        due += (double)length / d->format.avgBytes;
        double wait = due - now_seconds();
        if (wait > 0) { struct timespec t = { (time_t)wait, (long)((wait - (time_t)wait) * 1e9) }; nanosleep(&t, NULL); }
        pthread_mutex_lock(&d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); return NULL; }
        if (h && d->queue == h) d->queue = h->next; else h = NULL;
        int frames = length / d->format.blockAlign;
        if (h) {
            int16_t *pcm = (int16_t *)h->data;
            for (int i = 0; i < frames; i++) { int16_t s = next_sample(d); for (int c = 0; c < d->format.channels; c++) pcm[i * d->format.channels + c] = s; }
            h->recorded = frames * d->format.blockAlign; h->next = NULL;
            h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
        } else {
            for (int i = 0; i < frames; i++) next_sample(d);
        }
        pthread_mutex_unlock(&d->lock);
        if (h) d->callback(d, WIM_DATA, d->instance, (uintptr_t)h, 0);
    }
}

uint32_t waveInGetNumDevs(void) {
    int16_t *s = NULL; size_t n; uint32_t rate;
    int ok = load_wav(getenv("LIVECOACH_WINMM_WAV"), &s, &n, &rate);
    free(s);
    return ok ? 1 : 0;
}

/* WAVEINCAPS2 with a 32-character name: narrow (96 bytes) or wide (128 bytes), whichever size the caller passes. */
uint32_t waveInGetDevCaps(uintptr_t device, void *caps, uint32_t size) {
    const char *path = getenv("LIVECOACH_WINMM_WAV"), *base = strrchr(path, '/');
    char name[32];
    snprintf(name, sizeof name, "WAV input %s", base ? base + 1 : path);
    memset(caps, 0, size);
    uint8_t *p = caps;
    int wide = size >= 128, nameBytes = wide ? 64 : 32;
    for (int i = 0; i < 31 && name[i]; i++) { if (wide) p[8 + 2 * i] = (uint8_t)name[i]; else p[8 + i] = (uint8_t)name[i]; }
    *(uint32_t *)(p + 8 + nameBytes) = 0x00000555; /* WAVE_FORMAT_1M16 | 2M16 | 4M16 */
    *(uint16_t *)(p + 12 + nameBytes) = 1;
    return 0;
}

uint32_t waveInOpen(void **handle, uint32_t device, const WAVEFORMATEX *format, WaveInProc callback, uintptr_t instance, uint32_t flags) {
    Device *d = calloc(1, sizeof *d);
    uint32_t rate;
    if (!load_wav(getenv("LIVECOACH_WINMM_WAV"), &d->samples, &d->count, &rate)) { free(d); return 6; /* MMSYSERR_NODRIVER */ }
    d->callback = callback; d->instance = instance; d->format = *format;
    d->format.blockAlign = 2 * format->channels; d->format.avgBytes = format->rate * d->format.blockAlign;
    d->step = (double)rate / format->rate;
    pthread_mutex_init(&d->lock, NULL);
    *handle = d;
    callback(d, WIM_OPEN, instance, 0, 0);
    return 0;
}

uint32_t waveInPrepareHeader(Device *d, WAVEHDR *h, uint32_t size) {
    h->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveInUnprepareHeader(Device *d, WAVEHDR *h, uint32_t size) {
    h->flags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveInAddBuffer(Device *d, WAVEHDR *h, uint32_t size) {
    pthread_mutex_lock(&d->lock);
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE; h->recorded = 0; h->next = NULL;
    WAVEHDR **tail = &d->queue;
    while (*tail) tail = &(*tail)->next;
    *tail = h;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveInStart(Device *d) {
    d->running = 1;
    if (pthread_create(&d->thread, NULL, run, d)) { d->running = 0; return 1; }
    return 0;
}

/* Stops recording and returns every queued buffer, marked done, through the callback. */
uint32_t waveInReset(Device *d) {
    pthread_mutex_lock(&d->lock);
    int wasRunning = d->running;
    d->running = 0;
    pthread_mutex_unlock(&d->lock);
    if (wasRunning) pthread_join(d->thread, NULL);
    pthread_mutex_lock(&d->lock);
    WAVEHDR *h = d->queue;
    d->queue = NULL;
    pthread_mutex_unlock(&d->lock);
    while (h) {
        WAVEHDR *next = h->next;
        h->next = NULL; h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE;
        d->callback(d, WIM_DATA, d->instance, (uintptr_t)h, 0);
        h = next;
    }
    return 0;
}

uint32_t waveInClose(Device *d) {
    d->callback(d, WIM_CLOSE, d->instance, 0, 0);
    pthread_mutex_destroy(&d->lock);
    free(d->samples); free(d);
    return 0;
}
