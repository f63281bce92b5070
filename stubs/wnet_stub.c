/*
 * Stand-in for the Windows calls that NetworkDriveMapper makes, so it runs under Mono on Linux:
 * mpr.dll (WNetGetConnectionW, WNetAddConnection2W, WNetCancelConnection2W) and kernel32.dll
 * (GetDriveTypeW, GetFileAttributesW, FormatMessageW), with the file server behind them.
 * Not Windows and not a real network: every answer comes from the folder named by WNET_STUB_DIR,
 * read on each call.
 *   <dir>/Y          absent: Y: is free; a file holding a UNC: Y: is connected to it;
 *                    a folder: Y: is a local disk.
 *   <dir>/host/name  a folder: the share \\host\name answers.
 *   <dir>/offline    present: there is no network.
 * Built as libmpr.so; preloaded (kernel32.dll resolves to the process's own symbols under Mono)
 * and found on LD_LIBRARY_PATH (as mpr.dll).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    const wchar16 *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NetResourceW;

enum {
    NO_ERROR = 0,
    ERROR_BAD_NETPATH = 53,
    ERROR_ALREADY_ASSIGNED = 85,
    ERROR_MORE_DATA = 234,
    ERROR_NO_NETWORK = 1222,
    ERROR_NOT_CONNECTED = 2250
};

#define DRIVE_NO_ROOT_DIR 1u
#define DRIVE_FIXED 3u
#define DRIVE_REMOTE 4u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

/* UTF-16 (characters of the Basic Multilingual Plane) to UTF-8; backslashes become slashes. */
static void narrow(const wchar16 *in, char *out, size_t size)
{
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        unsigned c = *in == '\\' ? '/' : *in;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the number of characters, without the terminator. */
static size_t widen(const char *in, wchar16 *out, size_t size)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s) {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) {
            c = (c & 0x0F) << 12 | (s[0] & 0x3Fu) << 6 | (s[1] & 0x3Fu);
            s += 2;
        } else if (c >= 0xC0 && s[0]) {
            c = (c & 0x1F) << 6 | (*s++ & 0x3Fu);
        }
        if (out && n + 1 < size) {
            out[n] = (wchar16)c;
        }
        n++;
    }
    if (out && size > 0) {
        out[n < size ? n : size - 1] = 0;
    }
    return n;
}

static void stub_path(char *out, size_t size, const char *rest)
{
    const char *dir = getenv("WNET_STUB_DIR");
    snprintf(out, size, "%s/%s", dir ? dir : ".", rest);
}

static int offline(void)
{
    char path[4096];
    stub_path(path, sizeof path, "offline");
    return access(path, F_OK) == 0;
}

/* The letter's entry: 0 absent, 'f' a file (a connection), 'd' a folder (a local disk). */
static int letter_kind(const wchar16 *name, char *path, size_t size)
{
    char letter[2] = { name && *name ? (char)*name : '?', 0 };
    struct stat st;
    stub_path(path, size, letter);
    if (stat(path, &st) != 0) {
        return 0;
    }
    return S_ISDIR(st.st_mode) ? 'd' : 'f';
}

static int share_answers(const wchar16 *unc)
{
    char narrowed[2048], path[4096];
    struct stat st;
    narrow(unc, narrowed, sizeof narrowed);
    if (offline() || strncmp(narrowed, "//", 2) != 0) {
        return 0;
    }
    stub_path(path, sizeof path, narrowed + 2);
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int WNetGetConnectionW(const wchar16 *localName, wchar16 *remoteName, int *length)
{
    char path[4096], remote[2048] = "";
    int kind = letter_kind(localName, path, sizeof path);
    if (kind != 'f') {
        return kind == 0 && offline() ? ERROR_NO_NETWORK : ERROR_NOT_CONNECTED;
    }
    FILE *file = fopen(path, "r");
    if (file) {
        if (!fgets(remote, sizeof remote, file)) {
            remote[0] = 0;
        }
        fclose(file);
    }
    remote[strcspn(remote, "\r\n")] = 0;
    int needed = (int)widen(remote, NULL, 0) + 1;
    if (*length < needed) {
        *length = needed;
        return ERROR_MORE_DATA;
    }
    widen(remote, remoteName, (size_t)*length);
    return NO_ERROR;
}

int WNetAddConnection2W(const NetResourceW *resource, const wchar16 *password, const wchar16 *userName, uint32_t flags)
{
    char path[4096], remote[2048];
    (void)password;
    (void)userName;
    (void)flags;
    if (offline()) {
        return ERROR_NO_NETWORK;
    }
    if (letter_kind(resource->lpLocalName, path, sizeof path) != 0) {
        return ERROR_ALREADY_ASSIGNED;
    }
    if (!share_answers(resource->lpRemoteName)) {
        return ERROR_BAD_NETPATH;
    }
    FILE *file = fopen(path, "w");
    if (!file) {
        return ERROR_BAD_NETPATH;
    }
    narrow(resource->lpRemoteName, remote, sizeof remote);
    for (char *c = remote; *c; c++) {
        *c = *c == '/' ? '\\' : *c;
    }
    fprintf(file, "%s\n", remote);
    fclose(file);
    return NO_ERROR;
}

int WNetCancelConnection2W(const wchar16 *name, uint32_t flags, int force)
{
    char path[4096];
    (void)flags;
    (void)force;
    if (letter_kind(name, path, sizeof path) != 'f') {
        return ERROR_NOT_CONNECTED;
    }
    return unlink(path) == 0 ? NO_ERROR : ERROR_NOT_CONNECTED;
}

uint32_t GetDriveTypeW(const wchar16 *rootPathName)
{
    char path[4096];
    int kind = letter_kind(rootPathName, path, sizeof path);
    return kind == 'f' ? DRIVE_REMOTE : kind == 'd' ? DRIVE_FIXED : DRIVE_NO_ROOT_DIR;
}

uint32_t GetFileAttributesW(const wchar16 *fileName)
{
    return share_answers(fileName) ? FILE_ATTRIBUTE_DIRECTORY : INVALID_FILE_ATTRIBUTES;
}

int FormatMessageW(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId,
                   wchar16 *buffer, int size, void *arguments)
{
    const char *text;
    (void)flags;
    (void)source;
    (void)languageId;
    (void)arguments;
    switch (messageId) {
    case ERROR_BAD_NETPATH: text = "The share did not answer (stand-in)."; break;
    case ERROR_ALREADY_ASSIGNED: text = "The drive letter is already in use (stand-in)."; break;
    case ERROR_NOT_CONNECTED: text = "The drive letter is not connected (stand-in)."; break;
    default: return 0;
    }
    int length = (int)widen(text, NULL, 0);
    if (size <= length) {
        return 0;
    }
    widen(text, buffer, (size_t)size);
    return length;
}
