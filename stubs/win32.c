/*
 * Stand-in for the Windows DLLs that NativeMethods.cs imports: kernel32, advapi32, user32,
 * wintrust and msi. One library, linked as libkernel32.so, libadvapi32.so, libuser32.so,
 * libwintrust.so and libmsi.so and found through LD_LIBRARY_PATH. It answers from this machine
 * where it can (/proc), and otherwise as Windows does when it can't tell: no parent console,
 * no desktop shell window, no signature. MsiQueryProductState reads the product record that the
 * stand-in msiexec writes into the stand-in registry ($MONO_REGISTRY_PATH).
 */
#include <ctype.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* A handle is a process or a token of a process. */
struct handle {
    int is_token;
    int pid;
};

static int process_exists(int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0;
}

/* Effective uid from /proc/PID/status; -1 when it can't be read. */
static long process_uid(int pid)
{
    char path[64], line[256];
    long real = -1, effective = -1;
    snprintf(path, sizeof path, "/proc/%d/status", pid);
    FILE *file = fopen(path, "r");
    if (!file)
        return -1;
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "Uid: %ld %ld", &real, &effective) == 2)
            break;
    fclose(file);
    return effective;
}

int AttachConsole(int process_id)
{
    (void)process_id;
    return 0;
}

void *OpenProcess(uint32_t access_wanted, int inherit, int pid)
{
    (void)access_wanted;
    (void)inherit;
    if (!process_exists(pid))
        return NULL;
    struct handle *handle = calloc(1, sizeof *handle);
    handle->pid = pid;
    return handle;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}

/* UTF-8 to UTF-16; returns the length or -1 when it does not fit. */
static int to_utf16(const char *text, wchar16 *out, int capacity)
{
    const unsigned char *s = (const unsigned char *)text;
    int length = 0;
    while (*s) {
        uint32_t code;
        if (*s < 0x80) code = *s++;
        else if ((*s & 0xE0) == 0xC0) { code = (*s++ & 0x1F) << 6; code |= *s++ & 0x3F; }
        else if ((*s & 0xF0) == 0xE0) { code = (*s++ & 0x0F) << 12; code |= (*s++ & 0x3F) << 6; code |= *s++ & 0x3F; }
        else { code = (*s++ & 0x07) << 18; code |= (*s++ & 0x3F) << 12; code |= (*s++ & 0x3F) << 6; code |= *s++ & 0x3F; }
        if (code >= 0x10000) {
            if (length + 2 >= capacity) return -1;
            code -= 0x10000;
            out[length++] = (wchar16)(0xD800 + (code >> 10));
            out[length++] = (wchar16)(0xDC00 + (code & 0x3FF));
        } else {
            if (length + 1 >= capacity) return -1;
            out[length++] = (wchar16)code;
        }
    }
    out[length] = 0;
    return length;
}

int QueryFullProcessImageName(struct handle *process, int flags, wchar16 *name, int *size)
{
    char link[64], target[PATH_MAX];
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", process->pid);
    ssize_t length = readlink(link, target, sizeof target - 1);
    if (length < 0)
        return 0;
    target[length] = 0;
    int written = to_utf16(target, name, *size);
    if (written < 0)
        return 0;
    *size = written;
    return 1;
}

int OpenProcessToken(struct handle *process, uint32_t access_wanted, struct handle **token)
{
    (void)access_wanted;
    if (process_uid(process->pid) < 0)
        return 0;
    *token = calloc(1, sizeof **token);
    (*token)->is_token = 1;
    (*token)->pid = process->pid;
    return 1;
}

enum { TokenUser = 1, TokenElevationType = 18, TokenElevation = 20 };

/*
 * TokenUser gives a TOKEN_USER followed by the SID it points to, S-1-5-21-0-0-0-UID, so that
 * each Unix account has its own SID. Root counts as the elevated administrator.
 */
int GetTokenInformation(struct handle *token, int info_class, void *info, int length, int *needed)
{
    long uid = process_uid(token->pid);
    if (uid < 0)
        return 0;
    if (info_class == TokenUser) {
        static const uint32_t sub[] = { 21, 0, 0, 0 };
        int sid_size = 8 + 4 * 5;
        int header = (int)(2 * sizeof(void *));
        *needed = header + sid_size;
        if (length < *needed)
            return 0;
        unsigned char *sid = (unsigned char *)info + header;
        memset(info, 0, *needed);
        *(void **)info = sid;
        sid[0] = 1;           /* revision */
        sid[1] = 5;           /* sub-authority count */
        sid[7] = 5;           /* NT authority */
        memcpy(sid + 8, sub, sizeof sub);
        uint32_t rid = (uint32_t)uid;
        memcpy(sid + 8 + sizeof sub, &rid, 4);
        return 1;
    }
    if (info_class == TokenElevationType || info_class == TokenElevation) {
        *needed = 4;
        if (length < 4)
            return 0;
        int32_t value = info_class == TokenElevationType ? (uid == 0 ? 2 : 1) : uid == 0;
        memcpy(info, &value, 4);
        return 1;
    }
    return 0;
}

void *GetShellWindow(void)
{
    return NULL;
}

uint32_t GetWindowThreadProcessId(void *window, int *process_id)
{
    (void)window;
    *process_id = 0;
    return 0;
}

/* TRUST_E_NOSIGNATURE for a verify; closing the state succeeds. */
int WinVerifyTrust(void *window, void *action, void *data)
{
    (void)window;
    (void)action;
    (void)data;
    return (int)0x800B0100;
}

/* INSTALLSTATE_DEFAULT (5) when the stand-in installer recorded the product, else UNKNOWN (-1). */
int MsiQueryProductState(const wchar16 *product)
{
    char code[128], path[PATH_MAX];
    int i = 0;
    for (; product[i] && i < (int)sizeof code - 1; i++)
        code[i] = (char)tolower(product[i] < 128 ? product[i] : '?');
    code[i] = 0;
    const char *registry = getenv("MONO_REGISTRY_PATH");
    snprintf(path, sizeof path, "%s/LocalMachine/software/microsoft/windows/currentversion/uninstall/%s",
             registry ? registry : "/etc/mono/registry", code);
    struct stat info;
    return stat(path, &info) == 0 && S_ISDIR(info.st_mode) ? 5 : -1;
}
