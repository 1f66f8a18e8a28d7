/* Stand-in for the Windows audio device library winmm.dll (the waveOut calls Doctrine makes).
   Each written buffer "plays" in real time: a thread per device sets its done flag once its
   duration (from the format's byte rate) has passed after the buffers queued before it. What was
   played is appended to the file named by DOCTRINE_AUDIO_OUT (read when the device opens), as a
   text line "waveOut device D channels C rate R bits B bytes N" followed by the N raw bytes. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t align, bits, extra; } Format;
#pragma pack(pop)
/* Same layout as src's Header; next links the device's queue, reserved holds the end time. */
typedef struct Header { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops;
    struct Header *next; uintptr_t reserved; } Header;
enum { DONE = 1, PREPARED = 2, INQUEUE = 16, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };

typedef struct {
    Format format; unsigned id; FILE *out; Header *head, *tail; uint64_t end;
    pthread_mutex_t lock; pthread_t thread; volatile int stopping;
} Device;

static unsigned opened;

static uint64_t now(void) {
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000u + (uint64_t)t.tv_nsec;
}

/* Finishes every queued buffer whose time has come; runs until the device closes. */
static void *play(void *arg) {
    Device *d = arg;
    while (!d->stopping) {
        pthread_mutex_lock(&d->lock);
        uint64_t t = now();
        while (d->head && d->head->reserved <= t) {
            Header *h = d->head; d->head = h->next; if (!d->head) d->tail = NULL;
            if (d->out) {
                fprintf(d->out, "waveOut device %u channels %u rate %u bits %u bytes %u\n", d->id,
                    d->format.channels, d->format.rate, d->format.bits, h->length);
                fwrite(h->data, 1, h->length, d->out); fflush(d->out);
            }
            h->flags = (h->flags & ~INQUEUE) | DONE;
        }
        /* Sleep until the next buffer is due, at most 5 ms (so a new write or a close is seen). */
        uint64_t wait = d->head && d->head->reserved - t < 5000000u ? d->head->reserved - t : 5000000u;
        pthread_mutex_unlock(&d->lock);
        usleep((useconds_t)(wait / 1000 + 1));
    }
    return NULL;
}

uint32_t waveOutOpen(Device **handle, uint32_t device, const Format *format, void *callback, void *instance, uint32_t flags) {
    if (format->tag != 1 || !format->bytesPerSecond) return BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    d->format = *format; d->id = __atomic_add_fetch(&opened, 1, __ATOMIC_RELAXED);
    const char *path = getenv("DOCTRINE_AUDIO_OUT");
    if (path && *path) d->out = fopen(path, "ab");
    pthread_mutex_init(&d->lock, NULL);
    pthread_create(&d->thread, NULL, play, d);
    *handle = d;
    return 0;
}

uint32_t waveOutPrepareHeader(Device *d, Header *h, uint32_t size) { h->flags = PREPARED; return 0; }

uint32_t waveOutWrite(Device *d, Header *h, uint32_t size) {
    if (!(h->flags & PREPARED)) return UNPREPARED;
    pthread_mutex_lock(&d->lock);
    uint64_t start = d->end > now() ? d->end : now();
    d->end = start + (uint64_t)h->length * 1000000000u / d->format.bytesPerSecond;
    h->reserved = d->end; h->next = NULL;
    h->flags = (h->flags & ~DONE) | INQUEUE;
    if (d->tail) d->tail->next = h; else d->head = h;
    d->tail = h;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Stops playback: every queued buffer is handed back done, unplayed. */
uint32_t waveOutReset(Device *d) {
    pthread_mutex_lock(&d->lock);
    for (Header *h = d->head; h; h = h->next) h->flags = (h->flags & ~INQUEUE) | DONE;
    d->head = d->tail = NULL; d->end = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutUnprepareHeader(Device *d, Header *h, uint32_t size) {
    if (h->flags & INQUEUE) return STILLPLAYING;
    h->flags &= ~PREPARED; return 0;
}

uint32_t waveOutClose(Device *d) {
    if (d->head) return STILLPLAYING;
    d->stopping = 1; pthread_join(d->thread, NULL);
    if (d->out) fclose(d->out);
    pthread_mutex_destroy(&d->lock); free(d);
    return 0;
}
