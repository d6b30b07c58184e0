/*
 * Stand-in for Windows' kernel32.dll: the native library search functions that
 * AssemblyLoader calls (SetDllDirectory, SetDefaultDllDirectories, AddDllDirectory),
 * plus GetDllDirectory to read the directory back. Built with gcc as
 * libkernel32stub.so and loaded by Mono in place of kernel32.dll through the dllmap in
 * Mivinia.AutomationTools.Utility.dll.config. It only keeps the directories it is given;
 * it changes nothing about how libraries are found.
 *
 * CharSet.Unicode strings arrive as UTF-16. Failures set errno, which Mono hands back as
 * Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MAX_PATH_CHARS 4096
#define MAX_ADDED_DIRECTORIES 256

static uint16_t dll_directory[MAX_PATH_CHARS];
static uint16_t *added_directories[MAX_ADDED_DIRECTORIES];
static int added_count;

static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    return length;
}

/* Returns 0 when the text does not fit. */
static int utf16_to_utf8(const uint16_t *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (n + 5 > size)
            return 0;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

/* A null path restores the default search order, as on Windows. */
int SetDllDirectoryW(const uint16_t *path)
{
    size_t length = path ? utf16_length(path) : 0;
    if (length >= MAX_PATH_CHARS) {
        errno = ENAMETOOLONG;
        return 0;
    }
    if (path)
        memcpy(dll_directory, path, (length + 1) * sizeof *path);
    else
        dll_directory[0] = 0;
    return 1;
}

/* Returns the length copied, or the size needed (with the terminator) when the buffer is short. */
unsigned int GetDllDirectoryW(unsigned int buffer_length, uint16_t *buffer)
{
    size_t length = utf16_length(dll_directory);
    if (!buffer || buffer_length <= length)
        return (unsigned int)length + 1;
    memcpy(buffer, dll_directory, (length + 1) * sizeof *buffer);
    return (unsigned int)length;
}

int SetDefaultDllDirectories(unsigned int flags)
{
    (void)flags;
    return 1;
}

/* Fails, as Windows does, for a directory that does not exist. The cookie is non-zero. */
void *AddDllDirectory(const uint16_t *path)
{
    char utf8[MAX_PATH_CHARS * 4];
    struct stat info;
    size_t length;

    if (!path || !utf16_to_utf8(path, utf8, sizeof utf8) || stat(utf8, &info) != 0 || !S_ISDIR(info.st_mode)) {
        errno = ENOENT;
        return NULL;
    }
    if (added_count == MAX_ADDED_DIRECTORIES) {
        errno = ENOMEM;
        return NULL;
    }
    length = utf16_length(path);
    added_directories[added_count] = malloc((length + 1) * sizeof *path);
    if (!added_directories[added_count]) {
        errno = ENOMEM;
        return NULL;
    }
    memcpy(added_directories[added_count], path, (length + 1) * sizeof *path);
    added_count++;
    return (void *)(intptr_t)added_count;
}
