/*
 * Stand-in for winmm.dll, for machines with no sound device and no winmm (Linux under Mono).
 * It is not Windows' library: it offers one output device that writes what it is given to play
 * into the WAV file named by the environment variable WAVEOUT_FILE (unset: the samples are
 * dropped), and answers each buffer with MM_WOM_DONE from a thread of its own, as winmm does.
 * Only the functions that MM_Generator calls are here.
 * Built by src/CW_hook.csproj: gcc -shared -fPIC -pthread -o libwinmm.so winmm.c
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MM_WOM_DONE 0x3BD
#define WHDR_DONE 0x0001
#define WHDR_PREPARED 0x0002

typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels;
    uint16_t wReserved1;
    uint32_t dwSupport;
} WAVEOUTCAPS;

#pragma pack(push, 1)
typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef void (*WaveCallback)(void *hwo, uint32_t msg, uintptr_t instance, WAVEHDR *hdr, uintptr_t param2);

typedef struct device
{
    WaveCallback callback;
    uintptr_t instance;
    WAVEFORMATEX format;
    FILE *file;
    uint32_t data_bytes;
    pthread_t done_thread;
    int has_thread;
    WAVEHDR done_header;
} DEVICE;

/* The RIFF header of the WAV file, its sizes counting the bytes written so far. */
static void write_wav_header(DEVICE *dev)
{
    uint32_t riff_size = 36 + dev->data_bytes, fmt_size = 16;
    fseek(dev->file, 0, SEEK_SET);
    fwrite("RIFF", 1, 4, dev->file);
    fwrite(&riff_size, 4, 1, dev->file);
    fwrite("WAVEfmt ", 1, 8, dev->file);
    fwrite(&fmt_size, 4, 1, dev->file);
    fwrite(&dev->format, 16, 1, dev->file);
    fwrite("data", 1, 4, dev->file);
    fwrite(&dev->data_bytes, 4, 1, dev->file);
    fseek(dev->file, 0, SEEK_END);
    fflush(dev->file);
}

/* Waits until the last buffer written has been answered. */
static void wait_done(DEVICE *dev)
{
    if (dev->has_thread) pthread_join(dev->done_thread, NULL);
    dev->has_thread = 0;
}

static void *send_done(void *arg)
{
    DEVICE *dev = arg;
    dev->callback(dev, MM_WOM_DONE, dev->instance, &dev->done_header, 0);
    return NULL;
}

uint32_t waveOutGetNumDevs(void)
{
    return 1;
}

uint32_t waveOutGetDevCaps(uintptr_t device, WAVEOUTCAPS *caps, uint32_t size)
{
    WAVEOUTCAPS own = { 0 };
    if (device != 0) return MMSYSERR_BADDEVICEID;
    strcpy(own.szPname, "WAV-file stand-in for winmm");
    own.wChannels = 1;
    memcpy(caps, &own, (size < sizeof own) ? size : sizeof own);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutOpen(DEVICE **handle, uint32_t device, const WAVEFORMATEX *format, WaveCallback callback, uintptr_t instance, uint32_t flags)
{
    const char *path = getenv("WAVEOUT_FILE");
    DEVICE *dev;
    if (device != 0) return MMSYSERR_BADDEVICEID;
    dev = calloc(1, sizeof *dev);
    dev->callback = callback;
    dev->instance = instance;
    dev->format = *format;
    if ((path != NULL) && (*path != '\0'))
    {
        dev->file = fopen(path, "wb");
        if (dev->file != NULL) write_wav_header(dev);
    }
    *handle = dev;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(DEVICE *dev, WAVEHDR *hdr, uint32_t size)
{
    if (dev == NULL) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(DEVICE *dev, WAVEHDR *hdr, uint32_t size)
{
    if (dev == NULL) return MMSYSERR_INVALHANDLE;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutWrite(DEVICE *dev, WAVEHDR *hdr, uint32_t size)
{
    if (dev == NULL) return MMSYSERR_INVALHANDLE;
    wait_done(dev);
    if (dev->file != NULL)
    {
        fwrite(hdr->lpData, 1, hdr->dwBufferLength, dev->file);
        dev->data_bytes += hdr->dwBufferLength;
        write_wav_header(dev);
    }
    dev->done_header = *hdr;
    dev->done_header.dwFlags |= WHDR_DONE;
    dev->has_thread = (pthread_create(&dev->done_thread, NULL, send_done, dev) == 0);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutReset(DEVICE *dev)
{
    if (dev == NULL) return MMSYSERR_INVALHANDLE;
    wait_done(dev);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutClose(DEVICE *dev)
{
    if (dev == NULL) return MMSYSERR_INVALHANDLE;
    wait_done(dev);
    if (dev->file != NULL) fclose(dev->file);
    free(dev);
    return MMSYSERR_NOERROR;
}
