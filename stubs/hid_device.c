/* Stand-in for the USB HID power controller and for the Windows calls that reach it
 * (setupapi.dll and kernel32.dll), for machines with neither. It is built into
 * libhid_device.so, which the program's App.config maps both DLLs to off Windows.
 *
 * The device is plugged in while the file named by HID_DEVICE_FILE exists. The file holds
 * name=value lines in the report's units; a missing name reads as 0. A read request (0x01)
 * answers from the file as it is at that moment; a write request (0x02) rewrites the
 * settings' lines and keeps the others. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define REPORT_SIZE 65
#define FIRST_SETTING 4

static const char device_path[] = "\\\\?\\hid#vid_04d8&pid_003f#stand-in";

/* Every value of the read answer: its name in the file, its offset and size in the report. */
static const struct { const char *name; int offset, size; } fields[] = {
    {"fw", 2, 1}, {"state", 3, 1}, {"akb", 4, 2}, {"uout", 6, 2},
    {"acc_on", 8, 2}, {"vkl_pc", 10, 2}, {"r_out", 12, 2}, {"os_load", 14, 2},
    {"akb_off", 16, 2}, {"acc_off", 18, 4}, {"os_shutdown", 22, 2}, {"akb_min", 24, 2},
    {"check_psu_on", 26, 1}, {"vkl_akb_min", 27, 2}, {"sleep_mode", 29, 1},
    {"rout_off_on", 30, 1}, {"rout_off", 31, 1},
};
#define FIELD_COUNT (int)(sizeof fields / sizeof fields[0])

static int device_handle;
static int device_list;
static unsigned char answer[REPORT_SIZE];
static int answer_queued;

static const char *device_file(void)
{
    const char *name = getenv("HID_DEVICE_FILE");
    return name != NULL && access(name, F_OK) == 0 ? name : NULL;
}

static int field_index(const char *line)
{
    for (int i = 0; i < FIELD_COUNT; i++) {
        size_t length = strlen(fields[i].name);
        if (strncmp(line, fields[i].name, length) == 0 && line[length] == '=')
            return i;
    }
    return -1;
}

static void put_value(unsigned char *report, int field, uint32_t value)
{
    for (int b = 0; b < fields[field].size; b++)
        report[fields[field].offset + b] = (unsigned char)(value >> (8 * b));
}

static uint32_t get_value(const unsigned char *report, int field)
{
    uint32_t value = 0;
    for (int b = 0; b < fields[field].size; b++)
        value |= (uint32_t)report[fields[field].offset + b] << (8 * b);
    return value;
}

static int read_request(const char *name)
{
    char line[256];
    FILE *file = fopen(name, "r");
    if (file == NULL)
        return 0;
    memset(answer, 0, sizeof answer);
    answer[1] = 0x01;
    while (fgets(line, sizeof line, file) != NULL) {
        int field = field_index(line);
        if (field >= 0)
            put_value(answer, field, (uint32_t)strtoul(strchr(line, '=') + 1, NULL, 10));
    }
    fclose(file);
    answer_queued = 1;
    return 1;
}

static int write_request(const char *name, const unsigned char *report)
{
    char line[256], kept[8192] = "";
    size_t used = 0;
    FILE *file = fopen(name, "r");
    if (file == NULL)
        return 0;
    while (fgets(line, sizeof line, file) != NULL) {
        line[strcspn(line, "\n")] = '\0';
        if (field_index(line) < FIRST_SETTING && used + strlen(line) + 2 < sizeof kept)
            used += (size_t)sprintf(kept + used, "%s\n", line);
    }
    fclose(file);
    if ((file = fopen(name, "w")) == NULL)
        return 0;
    fputs(kept, file);
    for (int i = FIRST_SETTING; i < FIELD_COUNT; i++)
        fprintf(file, "%s=%u\n", fields[i].name, get_value(report, i));
    return fclose(file) == 0;
}

/* setupapi.dll */

void *SetupDiGetClassDevs(const void *class_guid, const void *enumerator, void *parent, uint32_t flags)
{
    return &device_list;
}

int SetupDiEnumDeviceInterfaces(void *list, void *info, const void *class_guid, uint32_t index, void *data)
{
    return list == &device_list && index == 0 && device_file() != NULL;
}

int SetupDiGetDeviceInterfaceDetail(void *list, void *data, unsigned char *detail, uint32_t size,
                                    uint32_t *required, void *info)
{
    /* SP_DEVICE_INTERFACE_DETAIL_DATA: a 4-byte cbSize, then the path (char strings here). */
    if (required != NULL)
        *required = 4 + sizeof device_path;
    if (detail == NULL || size < 4 + sizeof device_path)
        return 0;
    memcpy(detail + 4, device_path, sizeof device_path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *list)
{
    return list == &device_list;
}

/* kernel32.dll */

void *CreateFile(const char *name, uint32_t access_mode, uint32_t share, void *security,
                 uint32_t disposition, uint32_t attributes, void *template_file)
{
    if (strcmp(name, device_path) == 0 && device_file() != NULL)
        return &device_handle;
    return (void *)-1;
}

int WriteFile(void *handle, const unsigned char *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    const char *name = device_file();
    int done = 0;
    if (handle != &device_handle || name == NULL || length != REPORT_SIZE)
        return 0;
    if (buffer[1] == 0x01)
        done = read_request(name);
    else if (buffer[1] == 0x02)
        done = write_request(name, buffer);
    if (done && written != NULL)
        *written = length;
    return done;
}

int ReadFile(void *handle, unsigned char *buffer, uint32_t length, uint32_t *read, void *overlapped)
{
    if (handle != &device_handle || device_file() == NULL || !answer_queued || length != REPORT_SIZE)
        return 0;
    memcpy(buffer, answer, REPORT_SIZE);
    answer_queued = 0;
    if (read != NULL)
        *read = REPORT_SIZE;
    return 1;
}

int CloseHandle(void *handle)
{
    return handle == &device_handle;
}
