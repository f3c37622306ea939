/* Stand-in for the parts of Windows that the program calls through P/Invoke: kernel32's CreateFile and
 * DeviceIoControl (DiskPolicyChanger) and setupapi's SetupDi* functions (DeviceRemovalPolicy). It works
 * on the disk table disks.txt in the working directory, read afresh at every call; a set writes the
 * changed value back into it. Errors go out through errno, which Mono hands on as the last Win32 error.
 * Built by src/BelteTra.csproj as libsetupapi.so (see the README for how it is loaded). */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define TABLE "disks.txt"
#define MAX_ROWS 64
#define LINE 512
#define FIELDS 10
#define HANDLE_BASE 0x40000 /* a disk's handle is HANDLE_BASE + its index */
#define DEVICE_SET 0x5E70   /* the one device information set handed out */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_FUNCTION 1

#define IOCTL_DISK_GET_CACHE_INFORMATION 0x000740D4
#define IOCTL_DISK_SET_CACHE_INFORMATION 0x0007C0D8
#define IOCTL_STORAGE_GET_HOTPLUG_INFO 0x002D0C14
#define IOCTL_STORAGE_SET_HOTPLUG_INFO 0x002DCC18
#define HOTPLUG_INFO_SIZE 8 /* STORAGE_HOTPLUG_INFO: Size, then four flag bytes; DeviceHotplug at 6 */
#define CACHE_INFO_SIZE 24  /* DISK_CACHE_INFORMATION as src/ declares it; WriteCacheEnabled at 2 */

/* Table columns */
enum { INDEX, MODEL, INTERFACE_TYPE, MEDIA_TYPE, PNP_DEVICE_ID, SIZE, DRIVE_LETTERS, REMOVAL_POLICY,
       DEVICE_HOTPLUG, WRITE_CACHE_ENABLED };

typedef struct {
    char line[LINE];    /* as read, without its line end */
    char copy[LINE];    /* split into the fields below */
    char *field[FIELDS];
    int isDisk;
} Row;

typedef struct {
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst; /* the disk's index */
    void *reserved;
} SP_DEVINFO_DATA;

typedef struct {
    uint8_t fmtid[16];
    uint32_t pid;
} DEVPROPKEY;

static int fail(int error)
{
    errno = error;
    return 0;
}

/* Reads the table into rows; returns the number of rows, or -1 when it cannot be read. */
static int load(Row *rows)
{
    FILE *file = fopen(TABLE, "r");
    if (!file) return -1;
    int count = 0;
    while (count < MAX_ROWS && fgets(rows[count].line, LINE, file)) {
        Row *row = &rows[count++];
        row->line[strcspn(row->line, "\r\n")] = 0;
        strcpy(row->copy, row->line);
        int fields = 0;
        char *p = row->copy;
        row->field[fields++] = p;
        while (fields < FIELDS && (p = strchr(p, '|'))) {
            *p++ = 0;
            row->field[fields++] = p;
        }
        row->isDisk = row->line[0] != '#' && fields == FIELDS;
    }
    fclose(file);
    return count;
}

/* The row of disk `index`, or NULL. */
static Row *find(Row *rows, int count, unsigned long index)
{
    for (int i = 0; i < count; i++)
        if (rows[i].isDisk && strtoul(rows[i].field[INDEX], NULL, 10) == index) return &rows[i];
    return NULL;
}

/* Reads one numeric column of disk `index` into *value; 0 with errno set when the disk is gone or the
 * column is empty (a device that does not answer that request). */
static int get_value(unsigned long index, int column, int *value)
{
    Row rows[MAX_ROWS];
    Row *row = find(rows, load(rows), index);
    if (!row) return fail(ERROR_FILE_NOT_FOUND);
    if (!*row->field[column]) return fail(ERROR_INVALID_FUNCTION);
    *value = atoi(row->field[column]);
    return 1;
}

/* Writes one numeric column of disk `index` back into the table, the other lines as they were. */
static int set_value(unsigned long index, int column, int value)
{
    Row rows[MAX_ROWS];
    int count = load(rows);
    Row *row = find(rows, count, index);
    if (!row) return fail(ERROR_FILE_NOT_FOUND);
    char number[16];
    snprintf(number, sizeof number, "%d", value);
    row->field[column] = number;
    FILE *file = fopen(TABLE, "w");
    if (!file) return fail(errno);
    for (int i = 0; i < count; i++) {
        if (&rows[i] != row) {
            fprintf(file, "%s\n", rows[i].line);
            continue;
        }
        for (int f = 0; f < FIELDS; f++) fprintf(file, f ? "|%s" : "%s", row->field[f]);
        fputc('\n', file);
    }
    fclose(file);
    return 1;
}

/* ---- kernel32 ---- */

intptr_t CreateFile(const char *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                    uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    Row rows[MAX_ROWS];
    unsigned long index;
    int end = 0;
    if (sscanf(fileName, "\\\\.\\PHYSICALDRIVE%lu%n", &index, &end) != 1 || fileName[end]
        || !find(rows, load(rows), index)) {
        errno = ERROR_FILE_NOT_FOUND;
        return -1; /* INVALID_HANDLE_VALUE */
    }
    return HANDLE_BASE + (intptr_t)index;
}

int32_t DeviceIoControl(intptr_t device, uint32_t ioControlCode, uint8_t *inBuffer, uint32_t inBufferSize,
                        uint8_t *outBuffer, uint32_t outBufferSize, uint32_t *bytesReturned, void *overlapped)
{
    unsigned long index = (unsigned long)(device - HANDLE_BASE);
    int value;
    if (bytesReturned) *bytesReturned = 0;
    switch (ioControlCode) {
    case IOCTL_STORAGE_GET_HOTPLUG_INFO:
    case IOCTL_DISK_GET_CACHE_INFORMATION: {
        int hotplug = ioControlCode == IOCTL_STORAGE_GET_HOTPLUG_INFO;
        uint32_t size = hotplug ? HOTPLUG_INFO_SIZE : CACHE_INFO_SIZE;
        if (!outBuffer || outBufferSize < size) return fail(ERROR_INSUFFICIENT_BUFFER);
        if (!get_value(index, hotplug ? DEVICE_HOTPLUG : WRITE_CACHE_ENABLED, &value)) return 0;
        memset(outBuffer, 0, size);
        if (hotplug) {
            memcpy(outBuffer, &size, sizeof size);
            outBuffer[6] = (uint8_t)value;
        } else {
            outBuffer[2] = (uint8_t)value;
        }
        if (bytesReturned) *bytesReturned = size;
        return 1;
    }
    case IOCTL_STORAGE_SET_HOTPLUG_INFO: {
        uint32_t size;
        if (!inBuffer || inBufferSize < HOTPLUG_INFO_SIZE) return fail(ERROR_INSUFFICIENT_BUFFER);
        memcpy(&size, inBuffer, sizeof size);
        if (size != HOTPLUG_INFO_SIZE) return fail(ERROR_INVALID_PARAMETER);
        return set_value(index, DEVICE_HOTPLUG, inBuffer[6] != 0);
    }
    case IOCTL_DISK_SET_CACHE_INFORMATION:
        if (!inBuffer || inBufferSize < CACHE_INFO_SIZE) return fail(ERROR_INSUFFICIENT_BUFFER);
        return set_value(index, WRITE_CACHE_ENABLED, inBuffer[2] != 0);
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

/* ---- setupapi: the table's disks in order ---- */

intptr_t SetupDiGetClassDevs(void *classGuid, const uint16_t *enumerator, void *hwndParent, uint32_t flags)
{
    return DEVICE_SET;
}

int32_t SetupDiEnumDeviceInfo(intptr_t deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    Row rows[MAX_ROWS];
    int count = load(rows);
    for (int i = 0; i < count; i++) {
        if (!rows[i].isDisk || memberIndex--) continue;
        deviceInfoData->devInst = (uint32_t)strtoul(rows[i].field[INDEX], NULL, 10);
        return 1;
    }
    return fail(ERROR_NO_MORE_ITEMS);
}

int32_t SetupDiGetDeviceInstanceId(intptr_t deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, char *deviceInstanceId,
                                   int32_t deviceInstanceIdSize, int32_t *requiredSize)
{
    Row rows[MAX_ROWS];
    Row *row = find(rows, load(rows), deviceInfoData->devInst);
    if (!row) return fail(ERROR_INVALID_PARAMETER);
    int32_t size = (int32_t)strlen(row->field[PNP_DEVICE_ID]) + 1;
    if (requiredSize) *requiredSize = size;
    if (!deviceInstanceId || deviceInstanceIdSize < size) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(deviceInstanceId, row->field[PNP_DEVICE_ID], size);
    return 1;
}

int32_t SetupDiDestroyDeviceInfoList(intptr_t deviceInfoSet)
{
    return 1;
}

int32_t SetupDiGetDeviceProperty(intptr_t deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, DEVPROPKEY *propertyKey,
                                 uint32_t *propertyType, uint8_t *propertyBuffer, uint32_t propertyBufferSize,
                                 uint32_t *requiredSize, uint32_t flags)
{
    int32_t policy;
    if (propertyKey->pid != 33) return fail(ERROR_NOT_FOUND); /* DEVPKEY_Device_RemovalPolicy only */
    if (!get_value(deviceInfoData->devInst, REMOVAL_POLICY, &policy)) return fail(ERROR_INVALID_PARAMETER);
    *propertyType = 7; /* DEVPROP_TYPE_UINT32 */
    *requiredSize = sizeof policy;
    if (!propertyBuffer || propertyBufferSize < sizeof policy) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(propertyBuffer, &policy, sizeof policy);
    return 1;
}
