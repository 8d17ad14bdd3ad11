/*
 * Stand-in for Windows' device installer (setupapi.dll and CfgMgr32.dll), so that the two
 * programs run on Linux. It is not Windows: the devices are the rows of a plain text table
 * named by the environment variable SETUPAPI_DEVICES, one device a line, tab-separated:
 *   setup-class GUID, device instance ID, hardware IDs (comma-separated), CM problem number
 * Problem 45 (CM_PROB_PHANTOM) marks a device that is installed but not attached.
 * Only the exports the programs import are here. Each one leaves the Win32 error in errno,
 * which .NET reads back as the last error. A state change is written back to the table.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define CR_SUCCESS 0
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 13
#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22
#define CM_PROB_PHANTOM 45
#define DIGCF_PRESENT 0x2
#define ROOT_DEVINST 1 /* rows are 2, 3, ... in table order */
#define INVALID_HANDLE_VALUE ((void *)-1)

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; uint32_t InstallFunction; } SP_CLASSINSTALL_HEADER;
typedef struct {
    SP_CLASSINSTALL_HEADER ClassInstallHeader;
    uint32_t StateChange, Scope, HwProfile;
} SP_PROPCHANGE_PARAMS;

typedef struct {
    char guid[64], id[256], hwids[512];
    unsigned problem;
    uint32_t change; /* DICS_* set by SetupDiSetClassInstallParams, 0 when none */
} Device;

typedef struct { char path[4096]; int present; size_t count; Device rows[]; } DeviceSet;

static int fail(int error) { errno = error; return 0; }

/* Reads the table into a new set; NULL with errno when there is none. */
static DeviceSet *load(void)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f)
        return NULL;
    char line[1024];
    size_t n = 0;
    while (fgets(line, sizeof line, f))
        n++;
    rewind(f);
    DeviceSet *set = calloc(1, sizeof *set + n * sizeof(Device));
    snprintf(set->path, sizeof set->path, "%s", path);
    while (set->count < n && fgets(line, sizeof line, f)) {
        Device *d = &set->rows[set->count];
        char *fields[4] = { "", "", "", "0" }, *p = line;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line)
            continue;
        for (int i = 0; i < 4 && p; i++) {
            fields[i] = p;
            if ((p = strchr(p, '\t')))
                *p++ = 0;
        }
        snprintf(d->guid, sizeof d->guid, "%s", fields[0]);
        snprintf(d->id, sizeof d->id, "%s", fields[1]);
        snprintf(d->hwids, sizeof d->hwids, "%s", fields[2]);
        d->problem = (unsigned)strtoul(fields[3], NULL, 10);
        set->count++;
    }
    fclose(f);
    return set;
}

static void save(DeviceSet *set)
{
    FILE *f = fopen(set->path, "w");
    if (!f)
        return;
    for (size_t i = 0; i < set->count; i++)
        fprintf(f, "%s\t%s\t%s\t%u\n", set->rows[i].guid, set->rows[i].id, set->rows[i].hwids, set->rows[i].problem);
    fclose(f);
}

/* The row of a device node, NULL for the root, an unlisted node or no set. */
static Device *at(DeviceSet *set, uint32_t devInst)
{
    if (!set || set == INVALID_HANDLE_VALUE || devInst < 2 || devInst - 2 >= set->count)
        return NULL;
    return &set->rows[devInst - 2];
}

static Device *row(void *handle, const SP_DEVINFO_DATA *data)
{
    return data ? at(handle, data->DevInst) : NULL;
}

void *SetupDiGetClassDevsW(const GUID *classGuid, const uint16_t *enumerator, void *parent, uint32_t flags)
{
    /* Every class is listed, as with DIGCF_ALLCLASSES, which both programs pass. */
    DeviceSet *set = load();
    if (!set)
        return errno = ERROR_FILE_NOT_FOUND, INVALID_HANDLE_VALUE;
    set->present = (flags & DIGCF_PRESENT) != 0;
    errno = 0;
    return set;
}

int SetupDiDestroyDeviceInfoList(void *handle)
{
    if (!handle || handle == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    free(handle);
    errno = 0;
    return 1;
}

int SetupDiEnumDeviceInfo(void *handle, uint32_t index, SP_DEVINFO_DATA *data)
{
    DeviceSet *set = handle;
    if (!set || handle == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    /* With DIGCF_PRESENT the set skips the rows of devices that are not attached. */
    size_t i = 0;
    for (uint32_t listed = 0; i < set->count; i++)
        if (!(set->present && set->rows[i].problem == CM_PROB_PHANTOM) && listed++ == index)
            break;
    if (i >= set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    GUID *g = &data->ClassGuid;
    memset(g, 0, sizeof *g);
    sscanf(set->rows[i].guid, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->Data1, &g->Data2,
           &g->Data3, &g->Data4[0], &g->Data4[1], &g->Data4[2], &g->Data4[3], &g->Data4[4], &g->Data4[5],
           &g->Data4[6], &g->Data4[7]);
    data->DevInst = (uint32_t)i + 2;
    data->Reserved = NULL;
    errno = 0;
    return 1;
}

/* Bound by .NET under its plain name; CharSet.Auto hands the buffer over as UTF-8. */
int SetupDiGetDeviceInstanceId(void *handle, SP_DEVINFO_DATA *data, char *buffer, int size, uint32_t *required)
{
    Device *d = row(handle, data);
    if (!d)
        return fail(ERROR_INVALID_PARAMETER);
    int length = (int)strlen(d->id) + 1;
    if (required)
        *required = (uint32_t)length;
    if (size < length)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, d->id, (size_t)length);
    errno = 0;
    return 1;
}

/* Only SPDRP_HARDWAREID is held: the hardware IDs as a UTF-16LE multi-string. */
int SetupDiGetDeviceRegistryPropertyW(void *handle, SP_DEVINFO_DATA *data, uint32_t property, uint32_t *type,
                                      uint8_t *buffer, uint32_t size, uint32_t *required)
{
    Device *d = row(handle, data);
    if (!d)
        return fail(ERROR_INVALID_PARAMETER);
    if (property != SPDRP_HARDWAREID || !*d->hwids)
        return fail(ERROR_INVALID_DATA);
    size_t n = strlen(d->hwids);
    uint32_t bytes = (uint32_t)(n + 2) * 2;
    if (type)
        *type = REG_MULTI_SZ;
    if (required)
        *required = bytes;
    if (size < bytes)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    for (size_t i = 0; i <= n + 1; i++) {
        uint16_t c = i < n && d->hwids[i] != ',' ? (uint8_t)d->hwids[i] : 0;
        memcpy(buffer + 2 * i, &c, 2);
    }
    errno = 0;
    return 1;
}

int SetupDiSetClassInstallParams(void *handle, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, uint32_t size)
{
    Device *d = row(handle, data);
    if (!d || !params || size != sizeof *params || params->ClassInstallHeader.cbSize != sizeof(SP_CLASSINSTALL_HEADER)
        || params->ClassInstallHeader.InstallFunction != DIF_PROPERTYCHANGE)
        return fail(ERROR_INVALID_PARAMETER);
    d->change = params->StateChange;
    errno = 0;
    return 1;
}

int SetupDiChangeState(void *handle, SP_DEVINFO_DATA *data)
{
    Device *d = row(handle, data);
    if (!d || (d->change != DICS_ENABLE && d->change != DICS_DISABLE))
        return fail(ERROR_INVALID_PARAMETER);
    d->problem = d->change == DICS_DISABLE ? CM_PROB_DISABLED : 0;
    save(handle);
    fprintf(stderr, "setupapi stand-in: %s %s\n", d->id, d->problem ? "disabled" : "enabled");
    errno = 0;
    return 1;
}

/* Reads the table again, as the CM_* calls get no device set: 1 for the root or a listed node. */
static int find(uint32_t devInst, unsigned *problem)
{
    DeviceSet *set = load();
    Device *d = at(set, devInst);
    int found = devInst == ROOT_DEVINST || d;
    *problem = d ? d->problem : 0;
    free(set);
    return found;
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t devInst, uint32_t flags)
{
    unsigned p;
    int found = find(devInst, &p);
    errno = 0;
    if (!found)
        return CR_INVALID_DEVNODE;
    *problem = p;
    *status = p ? DN_HAS_PROBLEM : DN_STARTED;
    return CR_SUCCESS;
}

int CM_Locate_DevNodeA(int32_t *devInst, const char *deviceId, uint32_t flags)
{
    int result = CR_NO_SUCH_DEVNODE;
    if (!deviceId || !*deviceId) {
        *devInst = ROOT_DEVINST;
        result = CR_SUCCESS;
    } else {
        DeviceSet *set = load();
        for (size_t i = 0; set && i < set->count; i++)
            if (!strcasecmp(set->rows[i].id, deviceId)) {
                *devInst = (int32_t)i + 2;
                result = CR_SUCCESS;
                break;
            }
        free(set);
    }
    errno = 0;
    return result;
}

int CM_Reenumerate_DevNode(int32_t devInst, uint32_t flags)
{
    unsigned p;
    int found = find((uint32_t)devInst, &p);
    if (found)
        fprintf(stderr, "setupapi stand-in: rescanned the device tree from node %d\n", devInst);
    errno = 0;
    return found ? CR_SUCCESS : CR_INVALID_DEVNODE;
}
