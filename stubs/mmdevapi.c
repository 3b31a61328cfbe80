// Stand-in for Windows' audio engine (Mmdevapi.dll's process-loopback capture and the
// kernel32 events it signals), so that sysaudio runs unchanged on Linux under Mono.
// It is fed from the folder named by SYSAUDIO_STREAMS: one raw 48 kHz stereo 16-bit
// file per playing process, named <pid>.pcm, each played from its start when capture
// starts. Only what sysaudio.cs calls is here, in the vtable order it declares.
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef HRESULT (*QueryInterfaceFn)(void *self, const GUID *riid, void **out);
typedef HRESULT (*ReleaseFn)(void *self);
typedef HRESULT (*ActivateCompletedFn)(void *self, void *operation);

#define S_OK                          0
#define E_NOTIMPL                     ((HRESULT)0x80004001)
#define E_NOINTERFACE                 ((HRESULT)0x80004002)
#define E_ILLEGAL_METHOD_CALL         ((HRESULT)0x8000000E)
#define AUDCLNT_E_UNSUPPORTED_FORMAT  ((HRESULT)0x88890008)
#define AUDCLNT_BUFFERFLAGS_SILENT    0x2
#define WAIT_TIMEOUT                  0x102
#define PACKET_FRAMES                 480 // 10 ms at 48 kHz

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0,0x00,0x00,0x00,0x00,0x00,0x00,0x46}};
static const GUID IID_IAgileObject = {0x94EA2B94, 0xE9CC, 0x49E0, {0xC0,0xFF,0xEE,0x64,0xCA,0x8F,0x5B,0x90}};
static const GUID IID_IActivateAudioInterfaceAsyncOperation = {0x72A22D78, 0xCDE4, 0x431D, {0xB8,0xCC,0x84,0x3A,0x71,0x19,0x9B,0x6D}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1,0x78,0xC2,0xF5,0x68,0xA7,0x03,0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4,0xDE,0x18,0x5C,0x39,0x5C,0xD3,0x17}};

static void AddMilliseconds(struct timespec *t, uint64_t ms) {
    t->tv_sec += ms / 1000;
    t->tv_nsec += (long)(ms % 1000) * 1000000;
    if (t->tv_nsec >= 1000000000) { t->tv_sec++; t->tv_nsec -= 1000000000; }
}

// ---- kernel32 events ----

typedef struct { pthread_mutex_t lock; pthread_cond_t cond; int manualReset, signalled; } Event;

void *CreateEvent(void *attrs, int manualReset, int initialState, const char *name) {
    Event *e = calloc(1, sizeof *e);
    pthread_mutex_init(&e->lock, NULL);
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&e->cond, &ca);
    e->manualReset = manualReset;
    e->signalled = initialState;
    return e;
}

static void SignalEvent(Event *e) {
    pthread_mutex_lock(&e->lock);
    e->signalled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
}

uint32_t WaitForSingleObject(void *handle, uint32_t ms) {
    Event *e = handle;
    struct timespec deadline;
    clock_gettime(CLOCK_MONOTONIC, &deadline);
    AddMilliseconds(&deadline, ms);
    pthread_mutex_lock(&e->lock);
    while (!e->signalled && pthread_cond_timedwait(&e->cond, &e->lock, &deadline) == 0) {}
    int signalled = e->signalled;
    if (signalled && !e->manualReset) e->signalled = 0;
    pthread_mutex_unlock(&e->lock);
    return signalled ? 0 : WAIT_TIMEOUT;
}

// ---- COM objects: one of each, living as long as the process ----

typedef struct { void **vtbl; const GUID *iid; } Object;

static HRESULT QueryInterface(Object *self, const GUID *riid, void **out) {
    if (memcmp(riid, &IID_IUnknown, sizeof(GUID)) && memcmp(riid, self->iid, sizeof(GUID))) {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    return S_OK;
}
static uint32_t AddRef(Object *self) { return 1; }
static uint32_t Release(Object *self) { return 1; }
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static uint32_t targetPid;
static int includeTree;
static Event *clientEvent;
static struct timespec startTime;
static uint64_t consumed; // packets released so far
static int16_t packet[PACKET_FRAMES * 2];
typedef struct { int16_t *samples; size_t frames; } Stream;
static Stream *streams;
static size_t streamCount;

// ---- IActivateAudioInterfaceAsyncOperation ----

extern Object client;

static HRESULT GetActivateResult(Object *self, HRESULT *activateResult, void **activated) {
    *activateResult = S_OK;
    *activated = &client;
    return S_OK;
}

static void *operationVtbl[] = { QueryInterface, AddRef, Release, GetActivateResult };
static Object operation = { operationVtbl, &IID_IActivateAudioInterfaceAsyncOperation };

HRESULT ActivateAudioInterfaceAsync(const uint16_t *path, const GUID *riid, const void *activationParams,
                                    Object *handler, Object **op) {
    void *agile;
    if (((QueryInterfaceFn)handler->vtbl[0])(handler, &IID_IAgileObject, &agile) != S_OK)
        return E_ILLEGAL_METHOD_CALL;
    ((ReleaseFn)((Object *)agile)->vtbl[2])(agile);
    // PROPVARIANT VT_BLOB: blob data at offset 16 holds AUDIOCLIENT_ACTIVATION_PARAMS
    const uint32_t *params = *(const uint32_t * const *)((const char *)activationParams + 16);
    targetPid = params[1];
    includeTree = params[2] == 0;
    *op = &operation;
    ((ActivateCompletedFn)handler->vtbl[3])(handler, &operation);
    return S_OK;
}

// ---- IAudioClient ----

extern Object captureClient;

static HRESULT Initialize(Object *self, int shareMode, uint32_t streamFlags, int64_t bufferDuration,
                          int64_t periodicity, const uint8_t *format, const GUID *sessionGuid) {
    uint16_t tag, channels, bits;
    uint32_t rate;
    memcpy(&tag, format, 2);
    memcpy(&channels, format + 2, 2);
    memcpy(&rate, format + 4, 4);
    memcpy(&bits, format + 14, 2);
    return tag == 1 && channels == 2 && rate == 48000 && bits == 16 ? S_OK : AUDCLNT_E_UNSUPPORTED_FORMAT;
}

static HRESULT SetEventHandle(Object *self, void *handle) {
    clientEvent = handle;
    return S_OK;
}

static HRESULT GetService(Object *self, const GUID *riid, void **service) {
    if (memcmp(riid, &IID_IAudioCaptureClient, sizeof(GUID))) {
        *service = NULL;
        return E_NOINTERFACE;
    }
    *service = &captureClient;
    return S_OK;
}

static uint32_t ParentPid(uint32_t pid) {
    char path[32], stat[1024];
    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(stat, 1, sizeof stat - 1, f);
    fclose(f);
    stat[n] = 0;
    char *end = strrchr(stat, ')'); // the command name may hold spaces and parentheses
    unsigned ppid = 0;
    if (end) sscanf(end + 1, " %*c %u", &ppid);
    return ppid;
}

static int InTargetTree(uint32_t pid) {
    for (; pid > 0; pid = ParentPid(pid))
        if (pid == targetPid) return 1;
    return 0;
}

// Loads the streams of the processes that this capture hears.
static void LoadStreams(void) {
    const char *folder = getenv("SYSAUDIO_STREAMS");
    DIR *dir = folder ? opendir(folder) : NULL;
    if (!dir) return;
    for (struct dirent *entry; (entry = readdir(dir));) {
        char *end;
        unsigned long pid = strtoul(entry->d_name, &end, 10);
        if (end == entry->d_name || strcmp(end, ".pcm") || InTargetTree(pid) != includeTree) continue;
        char path[4096];
        snprintf(path, sizeof path, "%s/%s", folder, entry->d_name);
        FILE *f = fopen(path, "rb");
        if (!f) continue;
        fseek(f, 0, SEEK_END);
        long size = ftell(f);
        fseek(f, 0, SEEK_SET);
        Stream s = { malloc(size), 0 };
        s.frames = fread(s.samples, 1, size, f) / 4;
        fclose(f);
        streams = realloc(streams, (streamCount + 1) * sizeof *streams);
        streams[streamCount++] = s;
    }
    closedir(dir);
}

static uint64_t PacketsDue(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return ((now.tv_sec - startTime.tv_sec) * 1000000000 + (now.tv_nsec - startTime.tv_nsec)) / 10000000;
}

// Signals the client's event each time a packet falls due.
static void *Clock(void *unused) {
    for (uint64_t next = 1;; next++) {
        struct timespec due = startTime;
        AddMilliseconds(&due, next * 10);
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
        if (clientEvent) SignalEvent(clientEvent);
    }
    return NULL;
}

static HRESULT Start(Object *self) {
    LoadStreams();
    clock_gettime(CLOCK_MONOTONIC, &startTime);
    pthread_t thread;
    pthread_create(&thread, NULL, Clock, NULL);
    return S_OK;
}

static void *clientVtbl[] = {
    QueryInterface, AddRef, Release, Initialize,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, // 4..9
    Start, NotImplemented, NotImplemented, SetEventHandle, GetService,
};
Object client = { clientVtbl, &IID_IAudioClient };

// ---- IAudioCaptureClient ----

static HRESULT GetBuffer(Object *self, int16_t **data, uint32_t *frames, uint32_t *flags,
                         uint64_t *devicePosition, uint64_t *qpcPosition) {
    size_t first = consumed * PACKET_FRAMES;
    int32_t mix[PACKET_FRAMES * 2] = {0};
    int heard = 0;
    for (size_t i = 0; i < streamCount; i++) {
        if (streams[i].frames <= first) continue;
        heard = 1;
        size_t n = streams[i].frames - first < PACKET_FRAMES ? streams[i].frames - first : PACKET_FRAMES;
        for (size_t j = 0; j < n * 2; j++) mix[j] += streams[i].samples[first * 2 + j];
    }
    if (heard) // a silent packet's bytes are left as they were
        for (size_t j = 0; j < PACKET_FRAMES * 2; j++)
            packet[j] = mix[j] > 32767 ? 32767 : mix[j] < -32768 ? -32768 : mix[j];
    *data = packet;
    *frames = PACKET_FRAMES;
    *flags = heard ? 0 : AUDCLNT_BUFFERFLAGS_SILENT;
    *devicePosition = first;
    *qpcPosition = consumed * 100000; // 100-ns units since Start
    return S_OK;
}

static HRESULT ReleaseBuffer(Object *self, uint32_t frames) {
    consumed++;
    return S_OK;
}

static HRESULT GetNextPacketSize(Object *self, uint32_t *frames) {
    *frames = PacketsDue() > consumed ? PACKET_FRAMES : 0;
    return S_OK;
}

static void *captureVtbl[] = { QueryInterface, AddRef, Release, GetBuffer, ReleaseBuffer, GetNextPacketSize };
Object captureClient = { captureVtbl, &IID_IAudioCaptureClient };
