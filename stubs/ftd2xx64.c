/*
 * Stand-in for FTDI's D2XX driver (ftd2xx64.dll), for machines with neither the driver nor a USB
 * device. It is not the driver: it exports the calls that FTDIx64 binds, over simulated devices.
 *
 * The devices are listed in a text file, one a line: serial;description;type;location;id, with
 * the type as its FT_DeviceType number and location and id in hex, for example
 * FT000001;Loopback A;5;0x1121;0x04036001. The file is $FTD2XX_DEVICES, else ftd2xx-devices.txt
 * in the working folder; no file means no devices. It is read on first use and again by
 * FT_CreateDeviceInfoList and FT_Rescan; a device still listed keeps its handle, data and
 * timeouts. Each device is a loopback: what is written to it is queued to be read back.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef uint32_t DWORD;

/* FT_Status */
#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define FT_DEVICE_NOT_FOUND 2
#define FT_DEVICE_NOT_OPENED 3
#define FT_INVALID_PARAMETER 6

/* FT_ListDevice, FT_Flags and FT_PurgeBufferFlags */
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_OPEN_BY_DESCRIPTION 2
#define FT_OPEN_BY_LOCATION 4
#define FT_LIST_BY_INDEX 0x40000000
#define FT_FLAGS_OPENED 1
#define FT_FLAGS_HISPEED 2
#define FT_PURGE_RX 1

/* FT_DeviceType values of the high speed chips: Dev2232H, Dev4232H, Dev232H */
#define FT_DEVICE_2232H 6
#define FT_DEVICE_232H 8

#define LIBRARY_VERSION 0x00030216
#define DRIVER_VERSION 0x00021204
#define QUEUE_SIZE 4096
#define MAX_DEVICES 64

struct device {
    char serial[16];
    char description[64];
    DWORD type;
    DWORD location;
    DWORD id;
    void *handle;
    unsigned char queue[QUEUE_SIZE];
    int queued;
    int read_timeout;
    int write_timeout;
};

static struct device devices[MAX_DEVICES];
static struct device listed[MAX_DEVICES];
static int device_count;
static int loaded;
static uintptr_t last_handle;

/* Reads the device file again; a device whose serial was listed before keeps its state. */
static void load_devices(void)
{
    const char *path = getenv("FTD2XX_DEVICES");
    FILE *file = fopen(path ? path : "ftd2xx-devices.txt", "r");
    char line[512], serial[512], description[512];
    int count = 0;

    while (file && count < MAX_DEVICES && fgets(line, sizeof line, file)) {
        struct device *dev = &listed[count];
        memset(dev, 0, sizeof *dev);
        if (sscanf(line, "%511[^;];%511[^;];%u;%x;%x", serial, description, &dev->type,
                   &dev->location, &dev->id) != 5)
            continue;
        snprintf(dev->serial, sizeof dev->serial, "%s", serial);
        snprintf(dev->description, sizeof dev->description, "%s", description);
        for (int i = 0; i < device_count; i++) {
            if (strcmp(devices[i].serial, dev->serial) == 0) {
                dev->handle = devices[i].handle;
                memcpy(dev->queue, devices[i].queue, devices[i].queued);
                dev->queued = devices[i].queued;
                dev->read_timeout = devices[i].read_timeout;
                dev->write_timeout = devices[i].write_timeout;
            }
        }
        count++;
    }
    if (file)
        fclose(file);
    memcpy(devices, listed, sizeof(struct device) * count);
    device_count = count;
    loaded = 1;
}

/* The device at an index of the list, or NULL past its end. */
static struct device *by_index(DWORD index)
{
    if (!loaded)
        load_devices();
    return index < (DWORD)device_count ? &devices[index] : NULL;
}

/* The open device of a handle, or NULL. */
static struct device *by_handle(void *handle)
{
    for (int i = 0; handle && i < device_count; i++)
        if (devices[i].handle == handle)
            return &devices[i];
    return NULL;
}

static void wait_ms(int ms)
{
    struct timespec time = { ms / 1000, (long)(ms % 1000) * 1000000 };
    if (ms > 0)
        nanosleep(&time, NULL);
}

static int open_device(struct device *dev, void **handle)
{
    if (!dev)
        return FT_DEVICE_NOT_FOUND;
    if (dev->handle)
        return FT_DEVICE_NOT_OPENED;
    dev->handle = (void *)++last_handle;
    *handle = dev->handle;
    return FT_OK;
}

int FT_ListDevices(DWORD devIdx, void *buffer, DWORD flags)
{
    struct device *dev;

    if (!(flags & FT_LIST_BY_INDEX))
        return FT_INVALID_PARAMETER;
    if (!(dev = by_index(devIdx)))
        return FT_DEVICE_NOT_FOUND;
    if (flags & FT_OPEN_BY_SERIAL_NUMBER)
        strcpy(buffer, dev->serial);
    else if (flags & FT_OPEN_BY_DESCRIPTION)
        strcpy(buffer, dev->description);
    else if (flags & FT_OPEN_BY_LOCATION)
        *(DWORD *)buffer = dev->location;
    else
        return FT_INVALID_PARAMETER;
    return FT_OK;
}

int FT_CreateDeviceInfoList(int *numDevices)
{
    load_devices();
    *numDevices = device_count;
    return FT_OK;
}

int FT_GetDeviceInfoDetail(DWORD devIdx, DWORD *flags, DWORD *deviceType, DWORD *id,
                           DWORD *locId, char *serialNumber, char *description, void **handle)
{
    struct device *dev = by_index(devIdx);

    if (!dev)
        return FT_DEVICE_NOT_FOUND;
    *flags = (dev->handle ? FT_FLAGS_OPENED : 0)
           | (dev->type >= FT_DEVICE_2232H && dev->type <= FT_DEVICE_232H ? FT_FLAGS_HISPEED : 0);
    *deviceType = dev->type;
    *id = dev->id;
    *locId = dev->location;
    strcpy(serialNumber, dev->serial);
    strcpy(description, dev->description);
    *handle = dev->handle;
    return FT_OK;
}

int FT_Open(DWORD devIdx, void **handle)
{
    return open_device(by_index(devIdx), handle);
}

int FT_OpenEx(void *arg, DWORD flags, void **handle)
{
    struct device *dev;

    if (flags != FT_OPEN_BY_SERIAL_NUMBER && flags != FT_OPEN_BY_LOCATION)
        return FT_INVALID_PARAMETER;
    for (DWORD i = 0; (dev = by_index(i)); i++) {
        if (flags == FT_OPEN_BY_SERIAL_NUMBER ? strcmp(arg, dev->serial) == 0
                                              : (DWORD)(uintptr_t)arg == dev->location)
            return open_device(dev, handle);
    }
    return FT_DEVICE_NOT_FOUND;
}

int FT_Close(void *handle)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    dev->handle = NULL;
    return FT_OK;
}

int FT_Write(void *handle, const unsigned char *buffer, int bytesToWrite, int *bytesWritten)
{
    struct device *dev = by_handle(handle);
    int room;

    if (!dev)
        return FT_INVALID_HANDLE;
    room = QUEUE_SIZE - dev->queued;
    if (bytesToWrite > room) {
        wait_ms(dev->write_timeout);
        bytesToWrite = room;
    }
    memcpy(dev->queue + dev->queued, buffer, bytesToWrite);
    dev->queued += bytesToWrite;
    *bytesWritten = bytesToWrite;
    return FT_OK;
}

int FT_Read(void *handle, unsigned char *buffer, int bytesToRead, int *bytesReturned)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    if (bytesToRead > dev->queued) {
        wait_ms(dev->read_timeout);
        bytesToRead = dev->queued;
    }
    memcpy(buffer, dev->queue, bytesToRead);
    dev->queued -= bytesToRead;
    memmove(dev->queue, dev->queue + bytesToRead, dev->queued);
    *bytesReturned = bytesToRead;
    return FT_OK;
}

int FT_SetTimeouts(void *handle, int readTimeout, int writeTimeout)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    dev->read_timeout = readTimeout;
    dev->write_timeout = writeTimeout;
    return FT_OK;
}

int FT_GetQueueStatus(void *handle, int *amountInRxQueue)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    *amountInRxQueue = dev->queued;
    return FT_OK;
}

int FT_GetDriverVersion(void *handle, DWORD *driverVersion)
{
    if (!by_handle(handle))
        return FT_INVALID_HANDLE;
    *driverVersion = DRIVER_VERSION;
    return FT_OK;
}

int FT_GetLibraryVersion(DWORD *libraryVersion)
{
    *libraryVersion = LIBRARY_VERSION;
    return FT_OK;
}

int FT_Purge(void *handle, DWORD mask)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    if (mask & FT_PURGE_RX)
        dev->queued = 0;
    return FT_OK;
}

int FT_ResetDevice(void *handle)
{
    struct device *dev = by_handle(handle);

    if (!dev)
        return FT_INVALID_HANDLE;
    dev->queued = 0;
    dev->read_timeout = 0;
    dev->write_timeout = 0;
    return FT_OK;
}

int FT_Rescan(void)
{
    load_devices();
    return FT_OK;
}
