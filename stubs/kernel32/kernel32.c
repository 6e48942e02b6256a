/*
 * Stand-in for the three Windows find-file functions that FileSystemWalker calls
 * (FindFirstFileW, FindNextFile, FindClose), so that the walker runs on Linux.
 * It is built as kernel32.dll into the output folder of the test project (kernel32.targets);
 * the library itself never references it.
 */
#include <dirent.h>
#include <errno.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ATTRIBUTE_DIRECTORY 0x10
#define ATTRIBUTE_NORMAL 0x80
#define ATTRIBUTE_REPARSE_POINT 0x400
#define INVALID_HANDLE ((void *)-1)

typedef struct
{
    uint32_t low;
    uint32_t high;
} FILETIME;

typedef struct
{
    uint32_t attributes;
    FILETIME creation_time;
    FILETIME last_access_time;
    FILETIME last_write_time;
    uint32_t size_high;
    uint32_t size_low;
    uint32_t reserved0;
    uint32_t reserved1;
    uint16_t file_name[260];
    uint16_t alternate_file_name[14];
} WIN32_FIND_DATAW;

typedef struct
{
    DIR *dir;
    char *folder;
    char *pattern;
    int dots_given;
} find_handle;

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;

    char *result = malloc(length * 3 + 1), *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);

        if (c < 0x80)
            *out++ = (char)c;
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (c >> 18));
            *out++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return result;
}

static void utf8_to_utf16(const char *text, uint16_t *out, size_t capacity)
{
    const unsigned char *in = (const unsigned char *)text;
    size_t n = 0;
    while (*in && n + 2 < capacity)
    {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        for (; more && (*in & 0xC0) == 0x80; more--)
            c = (c << 6) | (*in++ & 0x3F);

        if (c >= 0x10000)
        {
            out[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            out[n++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        }
        else
            out[n++] = (uint16_t)c;
    }
    out[n] = 0;
}

static FILETIME to_filetime(struct timespec time)
{
    uint64_t ticks = ((uint64_t)time.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)time.tv_nsec / 100;
    FILETIME result = {(uint32_t)ticks, (uint32_t)(ticks >> 32)};
    return result;
}

/* Fills the record for the entry at path, named name; 0 when the entry can't be read. */
static int describe(const char *path, const char *name, WIN32_FIND_DATAW *data)
{
    struct stat info, target;
    if (lstat(path, &info) != 0)
        return 0;

    memset(data, 0, sizeof(*data));
    if (S_ISLNK(info.st_mode))
        data->attributes = ATTRIBUTE_REPARSE_POINT | (stat(path, &target) == 0 && S_ISDIR(target.st_mode) ? ATTRIBUTE_DIRECTORY : 0);
    else
        data->attributes = S_ISDIR(info.st_mode) ? ATTRIBUTE_DIRECTORY : ATTRIBUTE_NORMAL;

    data->creation_time = to_filetime(info.st_ctim);
    data->last_access_time = to_filetime(info.st_atim);
    data->last_write_time = to_filetime(info.st_mtim);
    if (!S_ISDIR(info.st_mode))
    {
        data->size_high = (uint32_t)((uint64_t)info.st_size >> 32);
        data->size_low = (uint32_t)info.st_size;
    }
    utf8_to_utf16(name, data->file_name, 260);
    return 1;
}

static int next_match(find_handle *handle, WIN32_FIND_DATAW *data)
{
    for (;;)
    {
        const char *name;
        if (handle->dots_given < 2)
            name = handle->dots_given++ == 0 ? "." : "..";
        else
        {
            struct dirent *entry = readdir(handle->dir);
            if (entry == NULL)
                return 0;
            name = entry->d_name;
            if (strcmp(name, ".") == 0 || strcmp(name, "..") == 0)
                continue;
        }

        if (fnmatch(handle->pattern, name, 0) != 0)
            continue;

        char *path = malloc(strlen(handle->folder) + strlen(name) + 2);
        strcpy(path, handle->folder);
        strcat(path, "/");
        strcat(path, name);
        int found = describe(path, name, data);
        free(path);
        if (found)
            return 1;
    }
}

int FindClose(void *handle)
{
    find_handle *find = handle;
    if (find == NULL || find == INVALID_HANDLE)
        return 0;

    if (find->dir != NULL)
        closedir(find->dir);
    free(find->folder);
    free(find->pattern);
    free(find);
    return 1;
}

void *FindFirstFileW(const uint16_t *file_name, WIN32_FIND_DATAW *data)
{
    char *path = utf16_to_utf8(file_name);
    char *slash = strrchr(path, '/');
    char *last = slash != NULL ? slash + 1 : path;

    if (strpbrk(last, "*?") == NULL)
    {
        /* One entry, described by itself; a trailing separator names nothing, as on Windows. */
        int found = *last != 0 && describe(path, last, data);
        if (*last == 0)
            errno = ENOENT;
        free(path);
        return found ? calloc(1, sizeof(find_handle)) : INVALID_HANDLE;
    }

    find_handle *handle = calloc(1, sizeof(find_handle));
    handle->pattern = strdup(last);
    if (slash != NULL)
        *slash = 0;
    handle->folder = strdup(slash == NULL ? "." : *path ? path : "/");
    free(path);

    handle->dir = opendir(handle->folder);
    if (handle->dir == NULL || !next_match(handle, data))
    {
        int error = handle->dir == NULL ? errno : ENOENT;
        FindClose(handle);
        errno = error;
        return INVALID_HANDLE;
    }
    return handle;
}

int FindNextFile(void *handle, WIN32_FIND_DATAW *data)
{
    find_handle *find = handle;
    return find->dir != NULL && next_match(find, data);
}
