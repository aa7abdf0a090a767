/* Stand-in for the Windows microphone (a device), reached by mxspeech through winmm.dll: the MCI waveaudio
 * string commands and the waveIn functions that mxspeech.cs declares. The microphone hears the 16-bit PCM
 * WAV named by STUB_MICROPHONE, played from the moment recording starts, with silence after its end; it
 * records only in that file's own rate and channels. Unset or unreadable: this computer has no microphone.
 * Built into libwinmm.dll.so beside mxspeech.dll, the name .NET looks for when code imports "winmm.dll". */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef struct { uint16_t wFormatTag, nChannels; uint32_t nSamplesPerSec, nAvgBytesPerSec; uint16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct wavehdr { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; void *dwUser; uint32_t dwFlags, dwLoops; struct wavehdr *lpNext; void *reserved; } WAVEHDR;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
enum { MMSYSERR_INVALHANDLE = 5, MMSYSERR_NODRIVER = 6, WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { MCIERR_NO_MICROPHONE = 257, MCIERR_FORMAT, MCIERR_COMMAND, MCIERR_ALIAS, MCIERR_FILE };

/* What the microphone hears: the samples of the STUB_MICROPHONE file. */
static struct { int loaded, channels, rate; unsigned char *data; size_t size; } mic;

static void mic_read(void)
{
    const char *path = getenv("STUB_MICROPHONE");
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    unsigned char *all = malloc(n > 0 ? n : 1);
    fseek(f, 0, SEEK_SET);
    if (n < 12 || fread(all, 1, n, f) != (size_t)n || memcmp(all, "RIFF", 4) || memcmp(all + 8, "WAVE", 4)) { fclose(f); free(all); return; }
    fclose(f);
    int tag = 0, bits = 0;
    for (long o = 12; o + 8 <= n;) {
        uint32_t len; memcpy(&len, all + o + 4, 4);
        if (!memcmp(all + o, "fmt ", 4) && o + 24 <= n) {
            tag = all[o + 8] | all[o + 9] << 8; mic.channels = all[o + 10] | all[o + 11] << 8;
            memcpy(&mic.rate, all + o + 12, 4); bits = all[o + 22] | all[o + 23] << 8;
        } else if (!memcmp(all + o, "data", 4)) {
            mic.data = all + o + 8;
            mic.size = len == 0 || len > (uint32_t)(n - o - 8) ? (size_t)(n - o - 8) : len;
            break;
        }
        o += 8 + (long)len + (len & 1);
    }
    mic.loaded = mic.data && tag == 1 && bits == 16 && mic.channels > 0 && mic.rate > 0;
}

static void mic_load(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, mic_read);
}

static double now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec + t.tv_nsec / 1e9; }

/* Copies what the microphone heard at byte position pos onwards; silence after the file's end. */
static void heard(unsigned char *to, size_t pos, size_t n)
{
    size_t have = pos < mic.size ? mic.size - pos : 0;
    if (have > n) have = n;
    memcpy(to, mic.data + pos, have);
    memset(to + have, 0, n - have);
}

static size_t block(void) { return (size_t)mic.channels * 2; }

static void copy_text(char *buf, int len, const char *text) { if (buf && len > 0) snprintf(buf, len, "%s", text); }

/* --- MCI waveaudio --------------------------------------------------------------------------------- */

static struct { int open, recording; char alias[64]; double started, seconds; } mci;

static int mci_save(const char *file)
{
    FILE *f = fopen(file, "wb");
    if (!f) return MCIERR_FILE;
    uint32_t bytes = (uint32_t)(mci.seconds * mic.rate) * block(), riff = 36 + bytes, fmtlen = 16, rate = mic.rate, avg = mic.rate * block();
    uint16_t pcm = 1, channels = mic.channels, align = block(), bits = 16;
    fwrite("RIFF", 1, 4, f); fwrite(&riff, 4, 1, f); fwrite("WAVEfmt ", 1, 8, f); fwrite(&fmtlen, 4, 1, f);
    fwrite(&pcm, 2, 1, f); fwrite(&channels, 2, 1, f); fwrite(&rate, 4, 1, f); fwrite(&avg, 4, 1, f); fwrite(&align, 2, 1, f); fwrite(&bits, 2, 1, f);
    fwrite("data", 1, 4, f); fwrite(&bytes, 4, 1, f);
    unsigned char *data = malloc(bytes ? bytes : 1);
    heard(data, 0, bytes);
    size_t written = fwrite(data, 1, bytes, f);
    free(data);
    return fclose(f) == 0 && written == bytes ? 0 : MCIERR_FILE;
}

int mciSendString(const char *command, char *ret, int retLen, void *callback)
{
    char verb[32] = "", alias[64] = "", what[64] = "", value[64] = "";
    copy_text(ret, retLen, "");
    mic_load();
    if (sscanf(command, "open new type waveaudio alias %63s", alias) == 1) {
        if (!mic.loaded) return MCIERR_NO_MICROPHONE;
        mci.open = 1; mci.recording = 0; mci.seconds = 0;
        strcpy(mci.alias, alias);
        return 0;
    }
    if (sscanf(command, "%31s %63s", verb, alias) != 2) return MCIERR_COMMAND;
    if (!mci.open || strcasecmp(alias, mci.alias)) return MCIERR_ALIAS;
    if (!strcasecmp(verb, "set")) {
        if (sscanf(command, "%*s %*s time format %63s", value) == 1) return 0;
        if (sscanf(command, "%*s %*s format tag %63s", value) == 1) return strcasecmp(value, "pcm") && strcmp(value, "1") ? MCIERR_FORMAT : 0;
        if (sscanf(command, "%*s %*s %63s %63s", what, value) != 2) return MCIERR_COMMAND;
        long v = strtol(value, NULL, 10);
        long own = !strcasecmp(what, "channels") ? mic.channels : !strcasecmp(what, "samplespersec") ? mic.rate
                 : !strcasecmp(what, "bitspersample") ? 16 : !strcasecmp(what, "alignment") ? (long)block() : -1;
        return own < 0 ? MCIERR_COMMAND : v == own ? 0 : MCIERR_FORMAT;
    }
    if (!strcasecmp(verb, "record")) { mci.recording = 1; mci.started = now(); return 0; }
    if (!strcasecmp(verb, "stop")) {
        if (mci.recording) mci.seconds += now() - mci.started;
        mci.recording = 0;
        return 0;
    }
    if (!strcasecmp(verb, "save")) {
        const char *q = strchr(command, '"'), *end = q ? strrchr(q + 1, '"') : NULL;
        char file[4096];
        if (!q || !end || end - q - 1 >= (long)sizeof file) return MCIERR_COMMAND;
        memcpy(file, q + 1, end - q - 1);
        file[end - q - 1] = 0;
        return mci_save(file);
    }
    if (!strcasecmp(verb, "close")) { mci.open = 0; return 0; }
    return MCIERR_COMMAND;
}

int mciGetErrorString(int err, char *buf, int len)
{
    copy_text(buf, len, err == MCIERR_NO_MICROPHONE ? "there is no microphone on this computer (STUB_MICROPHONE names no 16-bit PCM WAV)"
        : err == MCIERR_FORMAT ? "the microphone does not record in that format"
        : err == MCIERR_ALIAS ? "the device alias is not open"
        : err == MCIERR_FILE ? "the recording cannot be saved to that file" : "the MCI command is not understood");
    return 1;
}

/* --- waveIn ---------------------------------------------------------------------------------------- */

typedef struct { pthread_mutex_t lock; pthread_t thread; int running, quit; double started; size_t pos; WAVEHDR *queue; } wavein;

static void done(wavein *w)
{
    WAVEHDR *h = w->queue;
    w->queue = h->lpNext;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

/* Fills the queued buffers, in order, with what was heard up to now; with no buffer queued it is lost. */
static void capture(wavein *w)
{
    size_t target = (size_t)((now() - w->started) * mic.rate) * block();
    while (w->pos < target) {
        WAVEHDR *h = w->queue;
        if (!h) { w->pos = target; break; }
        size_t n = target - w->pos, room = h->dwBufferLength - h->dwBytesRecorded;
        if (n > room) n = room;
        heard((unsigned char *)h->lpData + h->dwBytesRecorded, w->pos, n);
        h->dwBytesRecorded += n;
        w->pos += n;
        if (h->dwBytesRecorded == h->dwBufferLength) done(w);
    }
}

static void *recorder(void *arg)
{
    wavein *w = arg;
    for (;;) {
        pthread_mutex_lock(&w->lock);
        if (w->quit) { pthread_mutex_unlock(&w->lock); return NULL; }
        if (w->running) capture(w);
        pthread_mutex_unlock(&w->lock);
        usleep(5000);
    }
}

int waveInGetNumDevs(void) { mic_load(); return mic.loaded ? 1 : 0; }

int waveInOpen(void **h, uint32_t device, WAVEFORMATEX *fmt, void *callback, void *instance, uint32_t flags)
{
    mic_load();
    if (!mic.loaded) return MMSYSERR_NODRIVER;
    if (fmt->wFormatTag != 1 || fmt->nChannels != mic.channels || fmt->nSamplesPerSec != (uint32_t)mic.rate || fmt->wBitsPerSample != 16) return WAVERR_BADFORMAT;
    wavein *w = calloc(1, sizeof *w);
    pthread_mutex_init(&w->lock, NULL);
    pthread_create(&w->thread, NULL, recorder, w);
    *h = w;
    return 0;
}

int waveInPrepareHeader(void *h, WAVEHDR *hdr, int size) { hdr->dwFlags |= WHDR_PREPARED; return 0; }

int waveInUnprepareHeader(void *h, WAVEHDR *hdr, int size)
{
    if (hdr->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveInAddBuffer(void *h, WAVEHDR *hdr, int size)
{
    wavein *w = h;
    if (!(hdr->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&w->lock);
    hdr->dwFlags = (hdr->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    hdr->dwBytesRecorded = 0;
    hdr->lpNext = NULL;
    WAVEHDR **tail = &w->queue;
    while (*tail) tail = &(*tail)->lpNext;
    *tail = hdr;
    pthread_mutex_unlock(&w->lock);
    return 0;
}

int waveInStart(void *h)
{
    wavein *w = h;
    pthread_mutex_lock(&w->lock);
    if (!w->running) { w->running = 1; w->started = now() - (double)(w->pos / block()) / mic.rate; }
    pthread_mutex_unlock(&w->lock);
    return 0;
}

/* Stops recording; the buffer being filled is handed back, the empty ones stay queued. */
int waveInStop(void *h)
{
    wavein *w = h;
    pthread_mutex_lock(&w->lock);
    if (w->running) capture(w);
    w->running = 0;
    if (w->queue && w->queue->dwBytesRecorded > 0) done(w);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

/* Stops recording and hands back every queued buffer, part filled, as done. */
int waveInReset(void *h)
{
    wavein *w = h;
    pthread_mutex_lock(&w->lock);
    if (w->running) capture(w);
    w->running = 0;
    w->pos = 0;
    while (w->queue) done(w);
    pthread_mutex_unlock(&w->lock);
    return 0;
}

int waveInClose(void *h)
{
    wavein *w = h;
    if (!w) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&w->lock);
    if (w->queue) { pthread_mutex_unlock(&w->lock); return WAVERR_STILLPLAYING; }
    w->quit = 1;
    pthread_mutex_unlock(&w->lock);
    pthread_join(w->thread, NULL);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return 0;
}

int waveInGetErrorText(int err, char *buf, int len)
{
    copy_text(buf, len, err == MMSYSERR_NODRIVER ? "there is no microphone on this computer (STUB_MICROPHONE names no 16-bit PCM WAV)"
        : err == WAVERR_BADFORMAT ? "the microphone does not record in that format"
        : err == WAVERR_STILLPLAYING ? "buffers are still queued"
        : err == WAVERR_UNPREPARED ? "the buffer is not prepared" : "the handle is not valid");
    return 0;
}
