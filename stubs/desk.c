/*
 * Stand-in for a device: one sit-stand desk on a USB2LIN-type cable (vendor 0x12D3, product 0x0002),
 * behind the Windows calls that the core imports from HID.dll, setupapi.dll, Kernel32.dll and
 * User32.dll. It is not the Windows HID stack: the test build compiles this file once and copies it
 * under each of those names, so every copy keeps its own state.
 *
 * - SetupDi... enumerates exactly one HID interface; CreateFileW opens its path (as /dev/null, a real
 *   descriptor the runtime may close), any other path fails.
 * - HidD_SetFeature takes report 0x03 (initialise) and report 0x05 (0x8001 stop, 0x8000 up,
 *   0x7FFF down, any other value a target position in 0.1 mm).
 * - HidD_GetFeature answers report 0x04: bytes 2-3 the flags (1 once initialised), bytes 4-5 the
 *   position in 0.1 mm, which moves over real time at a fixed speed.
 * - GetTickCount is a monotonic clock in ms; GetLastInputInfo gives the moment this copy was loaded.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define TRAVEL_END 6500.0   /* 0.1 mm */
#define SPEED 1000.0        /* 0.1 mm per second */

static const char DEVICE_PATH[] = "\\\\?\\hid#vid_12d3&pid_0002#desk#{4d1e55b2-f16f-11cf-88cb-001111000030}";
static const uint8_t HID_GUID[16] = {0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
                                     0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int initialised;
static double position = 1000.0, target = 1000.0, last_update;
static uint32_t loaded_at;

static double now_seconds(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

uint32_t GetTickCount(void)
{
    return (uint32_t)(uint64_t)(now_seconds() * 1000.0);
}

__attribute__((constructor)) static void on_load(void)
{
    loaded_at = GetTickCount();
    last_update = now_seconds();
}

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    info->dwTime = loaded_at;
    return 1;
}

/* Moves the desk towards its target for the time since the last call. Called under the lock. */
static void advance(void)
{
    double now = now_seconds(), step = SPEED * (now - last_update);
    last_update = now;
    if (position < target)
        position = position + step > target ? target : position + step;
    else
        position = position - step < target ? target : position - step;
}

int HidD_SetFeature(intptr_t handle, const uint8_t *buffer, uint32_t length)
{
    (void)handle;
    if (length < 9 || (buffer[0] != 0x03 && buffer[0] != 0x05))
        return 0;
    pthread_mutex_lock(&lock);
    advance();
    if (buffer[0] == 0x03) {
        initialised = 1;
    } else {
        unsigned value = buffer[1] | buffer[2] << 8;
        if (value == 0x8001)
            target = position;
        else if (value == 0x8000)
            target = TRAVEL_END;
        else if (value == 0x7FFF)
            target = 0;
        else
            target = value > TRAVEL_END ? TRAVEL_END : value;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int HidD_GetFeature(intptr_t handle, uint8_t *buffer, uint32_t length)
{
    (void)handle;
    if (length < 64 || buffer[0] != 0x04)
        return 0;
    pthread_mutex_lock(&lock);
    advance();
    unsigned raw = (unsigned)position;
    memset(buffer + 1, 0, length - 1);
    buffer[2] = initialised ? 0x01 : 0x00;
    buffer[4] = raw & 0xFF;
    buffer[5] = raw >> 8;
    pthread_mutex_unlock(&lock);
    return 1;
}

void HidD_GetHidGuid(uint8_t *guid)
{
    memcpy(guid, HID_GUID, sizeof HID_GUID);
}

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
    (void)handle;
    attributes->VendorID = 0x12D3;
    attributes->ProductID = 0x0002;
    attributes->VersionNumber = 1;
    return 1;
}

intptr_t SetupDiGetClassDevsW(const void *guid, const uint16_t *enumerator, intptr_t parent, uint32_t flags)
{
    (void)guid; (void)enumerator; (void)parent; (void)flags;
    return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, const void *info, const uint8_t *guid, uint32_t index, uint8_t *data)
{
    (void)set; (void)info;
    if (index != 0)
        return 0;
    memcpy(data + 4, guid, 16);   /* SP_DEVICE_INTERFACE_DATA.InterfaceClassGuid */
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(intptr_t set, const void *data, uint8_t *detail, uint32_t size,
                                     uint32_t *required, void *info)
{
    (void)set; (void)data; (void)info;
    uint32_t needed = 4 + 2 * (uint32_t)sizeof DEVICE_PATH;
    if (required)
        *required = needed;
    if (!detail || size < needed)
        return 0;
    for (size_t i = 0; i < sizeof DEVICE_PATH; i++) {   /* UTF-16 from offset 4, with its terminator */
        detail[4 + 2 * i] = (uint8_t)DEVICE_PATH[i];
        detail[5 + 2 * i] = 0;
    }
    return 1;
}

int SetupDiDestroyDeviceInfoList(intptr_t set)
{
    (void)set;
    return 1;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, intptr_t template_file)
{
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    for (size_t i = 0; i < sizeof DEVICE_PATH; i++)
        if (!path || path[i] != (uint8_t)DEVICE_PATH[i])
            return -1;
    return open("/dev/null", O_RDWR);
}
