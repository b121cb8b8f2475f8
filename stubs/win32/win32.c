/* Stand-in for the few Windows API functions the launcher calls through P/Invoke (kernel32,
 * user32, ws2_32, shell32), for the tests under Mono on Linux. Same names, arguments and struct
 * layouts as the Windows ones; each does the work with the system's own calls. A fixed
 * 1920x1080 screen stands in for the display. JalsaNex.exe.config maps the DLL names here. */
#define _GNU_SOURCE
/* The system declares these two with other types; ours keep the Windows ones. */
#define gethostname system_gethostname
#define gethostbyname system_gethostbyname
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <netdb.h>
#include <arpa/inet.h>
#include <sys/utsname.h>
#undef gethostname
#undef gethostbyname

/* UTF-16 from Mono to a UTF-8 path with '/' for '\'. */
static char *path_of(const uint16_t *text)
{
    size_t n = 0, at = 0;
    while (text[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) { c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00); }
        if (c == '\\') c = '/';
        if (c < 0x80) out[at++] = (char)c;
        else if (c < 0x800) { out[at++] = 0xC0 | (c >> 6); out[at++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[at++] = 0xE0 | (c >> 12); out[at++] = 0x80 | ((c >> 6) & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
        else { out[at++] = 0xF0 | (c >> 18); out[at++] = 0x80 | ((c >> 12) & 0x3F); out[at++] = 0x80 | ((c >> 6) & 0x3F); out[at++] = 0x80 | (c & 0x3F); }
    }
    out[at] = 0;
    return out;
}

/* kernel32 */
int CreateHardLinkW(const uint16_t *new_file, const uint16_t *existing_file, void *security)
{
    char *to = path_of(new_file), *from = path_of(existing_file);
    int ok = link(from, to) == 0;
    free(to);
    free(from);
    return ok;
}

typedef struct {
    uint32_t Length, Load;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

static uint64_t meminfo(const char *key)
{
    char line[256];
    unsigned long long kb = 0;
    FILE *file = fopen("/proc/meminfo", "r");
    if (!file) return 0;
    while (fgets(line, sizeof line, file))
        if (strncmp(line, key, strlen(key)) == 0) { sscanf(line + strlen(key), " %llu", &kb); break; }
    fclose(file);
    return (uint64_t)kb * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (status->Length != sizeof(MEMORYSTATUSEX)) return 0;
    status->TotalPhys = meminfo("MemTotal:");
    status->AvailPhys = meminfo("MemAvailable:");
    status->TotalPageFile = status->TotalPhys + meminfo("SwapTotal:");
    status->AvailPageFile = status->AvailPhys + meminfo("SwapFree:");
    status->TotalVirtual = status->TotalPhys;
    status->AvailVirtual = status->AvailPhys;
    status->AvailExtendedVirtual = 0;
    status->Load = status->TotalPhys ? (uint32_t)(100 - status->AvailPhys * 100 / status->TotalPhys) : 0;
    return status->TotalPhys != 0;
}

/* user32: one 1920x1080 screen. */
int GetSystemMetrics(int index)
{
    return index == 0 ? 1920 : index == 1 ? 1080 : 0;
}

typedef struct {
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    int32_t dmPositionX, dmPositionY;
    uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
} DEVMODEW;

static const uint32_t modes[][3] = { { 1024, 768, 60 }, { 1280, 720, 60 }, { 1920, 1080, 60 }, { 1920, 1080, 144 } };
#define ENUM_CURRENT_SETTINGS 0xFFFFFFFFu

int EnumDisplaySettingsW(const uint16_t *device, uint32_t mode, DEVMODEW *devmode)
{
    const uint32_t *chosen = mode == ENUM_CURRENT_SETTINGS ? modes[2] : mode < sizeof modes / sizeof modes[0] ? modes[mode] : NULL;
    if (!chosen || devmode->dmSize < sizeof(DEVMODEW)) return 0;
    devmode->dmBitsPerPel = 32;
    devmode->dmPelsWidth = chosen[0];
    devmode->dmPelsHeight = chosen[1];
    devmode->dmDisplayFrequency = chosen[2];
    devmode->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000;
    return 1;
}

/* ws2_32 */
int WSAStartup(int16_t version, uint8_t *data) { return 0; }
int WSACleanup(void) { return 0; }

int gethostname(char *name, int length)
{
    struct utsname self;
    if (uname(&self) != 0 || (int)strlen(self.nodename) >= length) return -1;
    strcpy(name, self.nodename);
    return 0;
}

/* The Windows hostent: two pointers, two shorts, then the address list. */
typedef struct { char *h_name; char **h_aliases; int16_t h_addrtype, h_length; char **h_addr_list; } HOSTENT;
static HOSTENT entry;
static char entry_name[256];
static char *no_aliases[1];
static struct in_addr entry_addresses[16];
static char *entry_list[17];

HOSTENT *gethostbyname(const char *name)
{
    struct addrinfo hints = { 0 }, *found, *at;
    int count = 0;
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_DGRAM;
    if (getaddrinfo(name, NULL, &hints, &found) != 0) return NULL;
    for (at = found; at && count < 16; at = at->ai_next) {
        struct in_addr address = ((struct sockaddr_in *)at->ai_addr)->sin_addr;
        int seen = 0;
        for (int i = 0; i < count; i++) seen |= entry_addresses[i].s_addr == address.s_addr;
        if (!seen) { entry_addresses[count] = address; entry_list[count] = (char *)&entry_addresses[count]; count++; }
    }
    freeaddrinfo(found);
    entry_list[count] = NULL;
    snprintf(entry_name, sizeof entry_name, "%s", name);
    entry.h_name = entry_name;
    entry.h_aliases = no_aliases;
    entry.h_addrtype = AF_INET;
    entry.h_length = 4;
    entry.h_addr_list = entry_list;
    return &entry;
}

/* shell32: the known folders under $HOME; Downloads is the one the launcher asks for. */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

int SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, uint16_t **path)
{
    char folder[1024];
    const char *home = getenv("HOME");
    if (id->a != 0x374DE290u || !home) return (int)0x80070002u;
    snprintf(folder, sizeof folder, "%s/Downloads", home);
    size_t n = strlen(folder);
    *path = malloc((n + 1) * sizeof(uint16_t));
    for (size_t i = 0; i <= n; i++) (*path)[i] = (uint8_t)folder[i];
    return 0;
}
