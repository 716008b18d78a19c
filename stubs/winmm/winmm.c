/* Stand-in for the Windows MIDI service (winmm.dll) on Linux runs, built beside the test assembly as
 * libwinmm.dll.so. Only the functions that MidiOutput.cs, WinMidi.cs and MidiInput.cs call.
 * The ports are named in the environment variable WINMM_PORTS, separated by ';'. Each named port is
 * an input and an output of that name: what is sent to an output arrives at that port's open,
 * started inputs through their callback, short messages as MIM_DATA and SysEx in the buffers that
 * were added to the input as MIM_LONGDATA. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define MIDIERR_UNPREPARED 64
#define MIDIERR_STILLPLAYING 65
#define MHDR_DONE 1
#define MHDR_PREPARED 2
#define MHDR_INQUEUE 4
#define MIM_DATA 0x3C3
#define MIM_LONGDATA 0x3C4

typedef struct midihdr {
    char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags;
    struct midihdr *lpNext; uintptr_t reserved; uint32_t dwOffset; uintptr_t dwReserved[8];
} MIDIHDR;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint16_t wTechnology, wVoices, wNotes, wChannelMask; uint32_t dwSupport; } MIDIOUTCAPSW;
typedef struct { uint16_t wMid, wPid; uint32_t vDriverVersion; uint16_t szPname[32]; uint32_t dwSupport; } MIDIINCAPSW;
typedef void (*MidiInProc)(void *input, uint32_t message, uintptr_t instance, uintptr_t param1, uintptr_t param2);

typedef struct input {
    char port[128]; MidiInProc callback; uintptr_t instance; int started; double start;
    MIDIHDR *queue; struct input *next;
} Input;
typedef struct { char port[128]; } Output;
typedef struct { Input *input; MidiInProc callback; uintptr_t instance; uint32_t message; uintptr_t param1, param2; } Delivery;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Input *inputs;

static double now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* Copies the name of port id into name; returns 0 when there is no such port. */
static int port_name(uintptr_t id, char *name, size_t size) {
    const char *ports = getenv("WINMM_PORTS");
    for (uintptr_t i = 0; ports && *ports; i++) {
        const char *end = strchr(ports, ';');
        size_t length = end ? (size_t)(end - ports) : strlen(ports);
        if (i == id) {
            if (length == 0 || length >= size) return 0;
            memcpy(name, ports, length);
            name[length] = 0;
            return 1;
        }
        if (!end) break;
        ports = end + 1;
    }
    return 0;
}

static uint32_t port_count(void) {
    char name[128];
    uint32_t count = 0;
    while (port_name(count, name, sizeof name)) count++;
    return count;
}

/* UTF-8 to the UTF-16 of the caps structures, Basic Multilingual Plane only. */
static void wide_name(const char *name, uint16_t *wide) {
    const unsigned char *s = (const unsigned char *)name;
    int n = 0;
    while (*s && n < 31) {
        if (*s < 0x80) wide[n++] = *s++;
        else if ((*s & 0xE0) == 0xC0 && s[1]) { wide[n++] = (uint16_t)((*s & 0x1F) << 6 | (s[1] & 0x3F)); s += 2; }
        else if ((*s & 0xF0) == 0xE0 && s[1] && s[2]) { wide[n++] = (uint16_t)((*s & 0x0F) << 12 | (s[1] & 0x3F) << 6 | (s[2] & 0x3F)); s += 3; }
        else s++;
    }
    wide[n] = 0;
}

static int is_open(Input *input) {
    for (Input *i = inputs; i; i = i->next) if (i == input) return 1;
    return 0;
}

uint32_t midiOutGetNumDevs(void) { return port_count(); }
uint32_t midiInGetNumDevs(void) { return port_count(); }

/* Both caps structures start with the same fields, the name included. */
static uint32_t caps(uintptr_t id, MIDIINCAPSW *caps, uint32_t size, uint32_t needed) {
    char name[128];
    if (!port_name(id, name, sizeof name)) return MMSYSERR_BADDEVICEID;
    if (!caps || size < needed) return MMSYSERR_INVALPARAM;
    memset(caps, 0, needed);
    wide_name(name, caps->szPname);
    return 0;
}

uint32_t midiOutGetDevCapsW(uintptr_t id, MIDIOUTCAPSW *out, uint32_t size) {
    uint32_t result = caps(id, (MIDIINCAPSW *)out, size, sizeof *out);
    if (result == 0) { out->wTechnology = 1; /* MOD_MIDIPORT */ out->wChannelMask = 0xFFFF; }
    return result;
}

uint32_t midiInGetDevCapsW(uintptr_t id, MIDIINCAPSW *in, uint32_t size) { return caps(id, in, size, sizeof *in); }

uint32_t midiOutOpen(Output **output, uint32_t id, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    char name[128];
    (void)callback; (void)instance; (void)flags;
    if (!port_name(id, name, sizeof name)) return MMSYSERR_BADDEVICEID;
    *output = calloc(1, sizeof(Output));
    strcpy((*output)->port, name);
    return 0;
}

uint32_t midiOutClose(Output *output) { free(output); return 0; }
uint32_t midiOutReset(Output *output) { return output ? 0 : MMSYSERR_INVALHANDLE; }

static uint32_t prepare(MIDIHDR *header, int prepared) {
    if (!header) return MMSYSERR_INVALPARAM;
    if (!prepared && (header->dwFlags & MHDR_INQUEUE)) return MIDIERR_STILLPLAYING;
    header->dwFlags = prepared ? header->dwFlags | MHDR_PREPARED : header->dwFlags & ~MHDR_PREPARED;
    return 0;
}

uint32_t midiOutPrepareHeader(Output *output, MIDIHDR *header, uint32_t size) { (void)output; (void)size; return prepare(header, 1); }
uint32_t midiOutUnprepareHeader(Output *output, MIDIHDR *header, uint32_t size) { (void)output; (void)size; return prepare(header, 0); }
uint32_t midiInPrepareHeader(Input *input, MIDIHDR *header, uint32_t size) { (void)input; (void)size; return prepare(header, 1); }
uint32_t midiInUnprepareHeader(Input *input, MIDIHDR *header, uint32_t size) { (void)input; (void)size; return prepare(header, 0); }

static void deliver(Delivery *deliveries, int count) {
    for (int i = 0; i < count; i++)
        deliveries[i].callback(deliveries[i].input, deliveries[i].message, deliveries[i].instance, deliveries[i].param1, deliveries[i].param2);
}

/* Collects the started inputs of a port under the lock; the callbacks run after it is released. */
static int collect(const char *port, Delivery *deliveries, uintptr_t message, int sysex, const char *bytes, uint32_t length) {
    int count = 0;
    pthread_mutex_lock(&lock);
    for (Input *input = inputs; input && count < 64; input = input->next) {
        if (!input->started || strcmp(input->port, port) != 0) continue;
        Delivery d = {input, input->callback, input->instance, MIM_DATA, message, (uintptr_t)(now_ms() - input->start)};
        if (sysex) {
            MIDIHDR *header = input->queue;
            if (!header) continue; /* no buffer: the message is lost, as on Windows */
            input->queue = header->lpNext;
            header->dwBytesRecorded = length < header->dwBufferLength ? length : header->dwBufferLength;
            memcpy(header->lpData, bytes, header->dwBytesRecorded);
            header->dwFlags = (header->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
            d.message = MIM_LONGDATA;
            d.param1 = (uintptr_t)header;
        }
        deliveries[count++] = d;
    }
    pthread_mutex_unlock(&lock);
    return count;
}

uint32_t midiOutShortMsg(Output *output, uint32_t message) {
    Delivery deliveries[64];
    if (!output) return MMSYSERR_INVALHANDLE;
    deliver(deliveries, collect(output->port, deliveries, message, 0, NULL, 0));
    return 0;
}

uint32_t midiOutLongMsg(Output *output, MIDIHDR *header, uint32_t size) {
    Delivery deliveries[64];
    (void)size;
    if (!output) return MMSYSERR_INVALHANDLE;
    if (!header || !(header->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    deliver(deliveries, collect(output->port, deliveries, 0, 1, header->lpData, header->dwBufferLength));
    header->dwFlags |= MHDR_DONE;
    return 0;
}

uint32_t midiInOpen(Input **input, uint32_t id, MidiInProc callback, uintptr_t instance, uint32_t flags) {
    char name[128];
    (void)flags;
    if (!port_name(id, name, sizeof name)) return MMSYSERR_BADDEVICEID;
    Input *created = calloc(1, sizeof(Input));
    strcpy(created->port, name);
    created->callback = callback;
    created->instance = instance;
    pthread_mutex_lock(&lock);
    created->next = inputs;
    inputs = created;
    pthread_mutex_unlock(&lock);
    *input = created;
    return 0;
}

uint32_t midiInAddBuffer(Input *input, MIDIHDR *header, uint32_t size) {
    (void)size;
    if (!header || !(header->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    pthread_mutex_lock(&lock);
    if (!is_open(input)) { pthread_mutex_unlock(&lock); return MMSYSERR_INVALHANDLE; }
    header->dwFlags = (header->dwFlags & ~MHDR_DONE) | MHDR_INQUEUE;
    header->lpNext = NULL;
    MIDIHDR **tail = &input->queue;
    while (*tail) tail = &(*tail)->lpNext;
    *tail = header;
    pthread_mutex_unlock(&lock);
    return 0;
}

static uint32_t set_started(Input *input, int started) {
    pthread_mutex_lock(&lock);
    int open = is_open(input);
    if (open && started && !input->started) input->start = now_ms();
    if (open) input->started = started;
    pthread_mutex_unlock(&lock);
    return open ? 0 : MMSYSERR_INVALHANDLE;
}

uint32_t midiInStart(Input *input) { return set_started(input, 1); }
uint32_t midiInStop(Input *input) { return set_started(input, 0); }

/* Stops the input and hands back every queued buffer, marked done with nothing recorded. */
uint32_t midiInReset(Input *input) {
    Delivery deliveries[64];
    int count = 0;
    pthread_mutex_lock(&lock);
    if (!is_open(input)) { pthread_mutex_unlock(&lock); return MMSYSERR_INVALHANDLE; }
    input->started = 0;
    while (input->queue && count < 64) {
        MIDIHDR *header = input->queue;
        input->queue = header->lpNext;
        header->dwBytesRecorded = 0;
        header->dwFlags = (header->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
        deliveries[count++] = (Delivery){input, input->callback, input->instance, MIM_LONGDATA, (uintptr_t)header, 0};
    }
    pthread_mutex_unlock(&lock);
    deliver(deliveries, count);
    return 0;
}

uint32_t midiInClose(Input *input) {
    pthread_mutex_lock(&lock);
    if (!is_open(input)) { pthread_mutex_unlock(&lock); return MMSYSERR_INVALHANDLE; }
    if (input->queue) { pthread_mutex_unlock(&lock); return MIDIERR_STILLPLAYING; }
    for (Input **i = &inputs; *i; i = &(*i)->next) if (*i == input) { *i = input->next; break; }
    pthread_mutex_unlock(&lock);
    free(input);
    return 0;
}
