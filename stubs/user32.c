/*
 * Stand-in for the two device-notification calls of Windows' user32.dll, for machines without
 * Windows. It is not user32: it checks the filter as Windows would and records registrations, but
 * no window is ever notified of a device change.
 */
#include <stdint.h>
#include <stdlib.h>

#define DEVICE_NOTIFY_WINDOW_HANDLE 0
#define DBT_DEVTYPE_DEVICEINTERFACE 5
/* dbcc_size, dbcc_devicetype, dbcc_reserved and the class GUID */
#define FILTER_HEADER_SIZE 28
#define MAX_REGISTRATIONS 64

static void *registrations[MAX_REGISTRATIONS];
static uintptr_t last_handle;

void *RegisterDeviceNotificationW(void *recipient, const int32_t *filter, int flags)
{
    if (!recipient || flags != DEVICE_NOTIFY_WINDOW_HANDLE || !filter
        || filter[0] < FILTER_HEADER_SIZE || filter[1] != DBT_DEVTYPE_DEVICEINTERFACE)
        return NULL;
    for (int i = 0; i < MAX_REGISTRATIONS; i++) {
        if (!registrations[i])
            return registrations[i] = (void *)++last_handle;
    }
    return NULL;
}

int UnregisterDeviceNotification(void *handle)
{
    for (int i = 0; handle && i < MAX_REGISTRATIONS; i++) {
        if (registrations[i] == handle) {
            registrations[i] = NULL;
            return 1;
        }
    }
    return 0;
}
