/*
 * Stand-in for the Windows API: the kernel32 functions that Roost.Windows imports, built for Linux
 * so that its file identity code runs here. It is not Windows and answers only what its callers ask.
 *
 * A path's volume is the mount that holds it, named \\?\Volume{...}\ from that mount's device
 * number; \\.\Volume{...} opens the mount's root. A file's 16-byte id carries the filesystem's own
 * handle (name_to_handle_at), so OpenFileById reopens a renamed or moved file (open_by_handle_at)
 * and GetFinalPathNameByHandleW reads its current path from /proc/self/fd. Strings are UTF-16 as
 * CharSet.Unicode passes them. A failure sets errno to the Win32 error code, which .NET reads for
 * SetLastError=true. open_by_handle_at needs the CAP_DAC_READ_SEARCH capability (run as root);
 * without it OpenFileById fails.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/sysmacros.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef intptr_t HANDLE;

#define INVALID_HANDLE_VALUE ((HANDLE)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_FILENAME_EXCED_RANGE 206
#define OPEN_EXISTING 3
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_ID_INFO_CLASS 18
#define EXTENDED_FILE_ID_TYPE 2
#define FILE_ID_HANDLE_BYTES 13
#define VOLUME_FORMAT "\\\\?\\Volume{%08x-0000-0000-0000-%012x}\\"
#define VOLUME_DEVICE_PREFIX "\\\\.\\Volume{"

typedef struct { uint32_t low, high; } FILETIME;

typedef struct {
    uint32_t attributes;
    FILETIME creation, last_access, last_write;
    uint32_t volume_serial, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

typedef struct { uint64_t volume_serial; unsigned char file_id[16]; } FILE_ID_INFO;

typedef struct { uint32_t size; uint32_t type; unsigned char file_id[16]; } FILE_ID_DESCRIPTOR;

static int fail(int code) { errno = code; return 0; }

static HANDLE fail_handle(int code) { errno = code; return INVALID_HANDLE_VALUE; }

static int win32_error(int error)
{
    switch (error) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case EOPNOTSUPP: return ERROR_NOT_SUPPORTED;
    case EINVAL: case EBADF: return ERROR_INVALID_PARAMETER;
    case ESTALE: return ERROR_FILE_NOT_FOUND;
    default: return ERROR_GEN_FAILURE;
    }
}

/* UTF-16 to UTF-8; 0 when the text is malformed or does not fit. */
static int to_utf8(const wchar16 *text, char *out, size_t size)
{
    size_t used = 0;
    for (; text && *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            return 0;
        int length = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (used + length >= size) return 0;
        if (length == 1) out[used++] = (char)c;
        else {
            out[used++] = (char)((length == 2 ? 0xC0 : length == 3 ? 0xE0 : 0xF0) | (c >> (6 * (length - 1))));
            for (int shift = 6 * (length - 2); shift >= 0; shift -= 6) out[used++] = (char)(0x80 | ((c >> shift) & 0x3F));
        }
    }
    out[used] = 0;
    return text != NULL;
}

/* UTF-8 to UTF-16; returns the units the text needs, without the terminating null, and writes it
 * only when it fits in size units. */
static uint32_t to_utf16(const char *text, wchar16 *out, uint32_t size)
{
    uint32_t units = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p) {
        uint32_t c = *p;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (p++; extra-- > 0 && (*p & 0xC0) == 0x80; p++) c = (c << 6) | (*p & 0x3F);
        units += c >= 0x10000 ? 2 : 1;
    }
    if (!out || units >= size) return units;
    uint32_t written = 0;
    for (p = (const unsigned char *)text; *p;) {
        uint32_t c = *p;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra ? 0x3F >> extra : 0x7F;
        for (p++; extra-- > 0 && (*p & 0xC0) == 0x80; p++) c = (c << 6) | (*p & 0x3F);
        if (c >= 0x10000) {
            out[written++] = (wchar16)(0xD800 + ((c - 0x10000) >> 10));
            out[written++] = (wchar16)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else out[written++] = (wchar16)c;
    }
    out[written] = 0;
    return units;
}

static int put_string(const char *text, wchar16 *buffer, uint32_t size)
{
    if (!buffer || to_utf16(text, buffer, size) >= size) return fail(ERROR_FILENAME_EXCED_RANGE);
    return 1;
}

/* Mount points in /proc/self/mountinfo use octal escapes such as \040 for a space. */
static void unescape(char *text)
{
    char *out = text;
    for (; *text; text++, out++) {
        if (text[0] == '\\' && text[1] >= '0' && text[1] <= '3' && text[2] && text[3]) {
            *out = (char)(((text[1] - '0') << 6) | ((text[2] - '0') << 3) | (text[3] - '0'));
            text += 3;
        } else *out = *text;
    }
    *out = 0;
}

/* Finds the mount that holds path (the longest mount point before it), or, when path is NULL, a
 * mount of device, the whole filesystem's before a bind mount of part of it; fills its mount point
 * and file system type. */
static int find_mount(const char *path, dev_t device, char *mount_point, char *fs_type)
{
    FILE *mounts = fopen("/proc/self/mountinfo", "r");
    if (!mounts) return 0;
    char line[8192], root[PATH_MAX], point[PATH_MAX], type[256];
    unsigned major_number, minor_number;
    size_t best = 0;
    int found = 0; /* 1 for a bind mount of part of the filesystem, 2 for the whole of it */
    while (fgets(line, sizeof line, mounts)) {
        char *separator = strstr(line, " - ");
        if (!separator || sscanf(line, "%*u %*u %u:%u %4095s %4095s", &major_number, &minor_number, root, point) != 4
            || sscanf(separator + 3, "%255s", type) != 1)
            continue;
        unescape(point);
        size_t length = strlen(point);
        if (path) {
            int holds = strcmp(point, "/") == 0
                || (strncmp(path, point, length) == 0 && (path[length] == '/' || path[length] == 0));
            if (!holds || length < best) continue;
            best = length;
        } else if (makedev(major_number, minor_number) != device || found > (strcmp(root, "/") == 0)) continue;
        strcpy(mount_point, point);
        strcpy(fs_type, type);
        found = 1 + (strcmp(root, "/") == 0);
    }
    fclose(mounts);
    return found;
}

int GetVolumePathNameW(const wchar16 *file_name, wchar16 *volume_path, uint32_t length)
{
    char path[PATH_MAX], mount_point[PATH_MAX], fs_type[256];
    if (!to_utf8(file_name, path, sizeof path) || path[0] != '/') return fail(ERROR_INVALID_PARAMETER);
    if (!find_mount(path, 0, mount_point, fs_type)) return fail(ERROR_PATH_NOT_FOUND);
    if (strcmp(mount_point, "/") != 0) strcat(mount_point, "/");
    return put_string(mount_point, volume_path, length);
}

int GetVolumeNameForVolumeMountPointW(const wchar16 *mount_point, wchar16 *volume_name, uint32_t length)
{
    char path[PATH_MAX], name[64];
    struct stat status;
    if (!to_utf8(mount_point, path, sizeof path)) return fail(ERROR_INVALID_PARAMETER);
    if (stat(path, &status) != 0) return fail(win32_error(errno));
    snprintf(name, sizeof name, VOLUME_FORMAT, major(status.st_dev), minor(status.st_dev));
    return put_string(name, volume_name, length);
}

int GetVolumeInformationW(const wchar16 *root, wchar16 *volume_name, uint32_t volume_name_size,
    uint32_t *serial_number, uint32_t *max_component_length, uint32_t *flags,
    wchar16 *fs_name, uint32_t fs_name_size)
{
    char path[PATH_MAX], mount_point[PATH_MAX], fs_type[256];
    struct stat status;
    struct statfs fs;
    if (!to_utf8(root, path, sizeof path)) return fail(ERROR_INVALID_PARAMETER);
    if (stat(path, &status) != 0 || statfs(path, &fs) != 0) return fail(win32_error(errno));
    if (!find_mount(path, 0, mount_point, fs_type)) return fail(ERROR_PATH_NOT_FOUND);
    if (volume_name && !put_string(mount_point, volume_name, volume_name_size)) return 0;
    if (fs_name && !put_string(fs_type, fs_name, fs_name_size)) return 0;
    if (serial_number) *serial_number = (uint32_t)status.st_dev;
    if (max_component_length) *max_component_length = (uint32_t)fs.f_namelen;
    if (flags) *flags = 0x3; /* case-sensitive search, case-preserved names */
    return 1;
}

uint32_t GetDriveTypeW(const wchar16 *root)
{
    char path[PATH_MAX], mount_point[PATH_MAX], fs_type[256];
    struct stat status;
    if (!to_utf8(root, path, sizeof path) || stat(path, &status) != 0 || !S_ISDIR(status.st_mode)) return 1;
    if (!find_mount(path, 0, mount_point, fs_type)) return 0;
    if (!strcmp(fs_type, "tmpfs") || !strcmp(fs_type, "ramfs")) return 6;
    if (!strncmp(fs_type, "nfs", 3) || !strcmp(fs_type, "cifs") || !strcmp(fs_type, "smb3") || !strncmp(fs_type, "fuse.sshfs", 10)) return 4;
    if (!strcmp(fs_type, "iso9660") || !strcmp(fs_type, "udf")) return 5;
    return 3;
}

HANDLE CreateFileW(const wchar16 *file_name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, HANDLE template_file)
{
    char path[PATH_MAX], mount_point[PATH_MAX], fs_type[256];
    unsigned major_number, minor_number;
    struct stat status;
    (void)access; (void)share; (void)security; (void)template_file;
    if (disposition != OPEN_EXISTING || !to_utf8(file_name, path, sizeof path)) return fail_handle(ERROR_INVALID_PARAMETER);
    if (strncmp(path, VOLUME_DEVICE_PREFIX, strlen(VOLUME_DEVICE_PREFIX)) == 0) {
        if (sscanf(path + strlen(VOLUME_DEVICE_PREFIX), "%8x-0000-0000-0000-%12x}", &major_number, &minor_number) != 2
            || !find_mount(NULL, makedev(major_number, minor_number), mount_point, fs_type))
            return fail_handle(ERROR_FILE_NOT_FOUND);
        strcpy(path, mount_point);
    }
    int fd = open(path, O_PATH | O_CLOEXEC);
    if (fd < 0) {
        int error = errno;
        /* Windows tells a missing folder on the way from a missing file. */
        char *slash = strrchr(path, '/');
        if (error == ENOENT && slash && slash != path) {
            *slash = 0;
            if (stat(path, &status) != 0) error = ENOTDIR;
        }
        return fail_handle(win32_error(error));
    }
    if (fstat(fd, &status) == 0 && S_ISDIR(status.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS)) {
        close(fd);
        return fail_handle(ERROR_ACCESS_DENIED);
    }
    return fd;
}

int GetFileInformationByHandle(HANDLE file, BY_HANDLE_FILE_INFORMATION *information)
{
    struct stat status;
    if (!information) return fail(ERROR_INVALID_PARAMETER);
    if (fstat((int)file, &status) != 0) return fail(win32_error(errno));
    uint64_t write_time = ((uint64_t)status.st_mtim.tv_sec + 11644473600ull) * 10000000ull + status.st_mtim.tv_nsec / 100;
    uint64_t change_time = ((uint64_t)status.st_ctim.tv_sec + 11644473600ull) * 10000000ull + status.st_ctim.tv_nsec / 100;
    uint64_t access_time = ((uint64_t)status.st_atim.tv_sec + 11644473600ull) * 10000000ull + status.st_atim.tv_nsec / 100;
    memset(information, 0, sizeof *information);
    information->attributes = S_ISDIR(status.st_mode) ? 0x10 : 0x80;
    if (!(status.st_mode & 0222)) information->attributes |= 0x1;
    information->creation = (FILETIME){ (uint32_t)change_time, (uint32_t)(change_time >> 32) };
    information->last_access = (FILETIME){ (uint32_t)access_time, (uint32_t)(access_time >> 32) };
    information->last_write = (FILETIME){ (uint32_t)write_time, (uint32_t)(write_time >> 32) };
    information->volume_serial = (uint32_t)status.st_dev;
    information->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
    information->size_low = (uint32_t)status.st_size;
    information->links = (uint32_t)status.st_nlink;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

/* The 16-byte id: the handle's length, its type in two bytes, then up to 13 bytes of handle. */
int GetFileInformationByHandleEx(HANDLE file, int information_class, FILE_ID_INFO *information, uint32_t size)
{
    struct { struct file_handle header; unsigned char bytes[MAX_HANDLE_SZ]; } handle;
    struct stat status;
    int mount_id;
    if (information_class != FILE_ID_INFO_CLASS || !information || size < sizeof *information) return fail(ERROR_INVALID_PARAMETER);
    handle.header.handle_bytes = MAX_HANDLE_SZ;
    if (fstat((int)file, &status) != 0 || name_to_handle_at((int)file, "", &handle.header, &mount_id, AT_EMPTY_PATH) != 0)
        return fail(win32_error(errno));
    if (handle.header.handle_bytes > FILE_ID_HANDLE_BYTES || handle.header.handle_type < 0 || handle.header.handle_type > 0xFFFF)
        return fail(ERROR_NOT_SUPPORTED);
    memset(information, 0, sizeof *information);
    information->volume_serial = (uint64_t)status.st_dev;
    information->file_id[0] = (unsigned char)handle.header.handle_bytes;
    information->file_id[1] = (unsigned char)handle.header.handle_type;
    information->file_id[2] = (unsigned char)(handle.header.handle_type >> 8);
    memcpy(information->file_id + 3, handle.header.f_handle, handle.header.handle_bytes);
    return 1;
}

HANDLE OpenFileById(HANDLE volume, const FILE_ID_DESCRIPTOR *descriptor, uint32_t access, uint32_t share,
    void *security, uint32_t flags)
{
    struct { struct file_handle header; unsigned char bytes[FILE_ID_HANDLE_BYTES]; } handle;
    (void)access; (void)share; (void)security; (void)flags;
    if (!descriptor || descriptor->size < sizeof *descriptor || descriptor->type != EXTENDED_FILE_ID_TYPE
        || descriptor->file_id[0] > FILE_ID_HANDLE_BYTES)
        return fail_handle(ERROR_INVALID_PARAMETER);
    handle.header.handle_bytes = descriptor->file_id[0];
    handle.header.handle_type = descriptor->file_id[1] | (descriptor->file_id[2] << 8);
    memcpy(handle.header.f_handle, descriptor->file_id + 3, handle.header.handle_bytes);
    /* The volume handle is an O_PATH descriptor, which open_by_handle_at does not take as its
     * mount: the mount's root is opened again for reading. */
    char link[64];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)volume);
    int mount_fd = open(link, O_RDONLY | O_DIRECTORY | O_CLOEXEC);
    if (mount_fd < 0) return fail_handle(win32_error(errno));
    int fd = open_by_handle_at(mount_fd, &handle.header, O_PATH | O_CLOEXEC);
    int error = errno;
    close(mount_fd);
    if (fd < 0) return fail_handle(win32_error(error));
    return fd;
}

/* Answers as Windows does for VOLUME_NAME_DOS: the path behind \\?\, and when the buffer is too
 * small, the size it needs with the terminating null. */
uint32_t GetFinalPathNameByHandleW(HANDLE file, wchar16 *buffer, uint32_t length, uint32_t flags)
{
    char link[64], target[PATH_MAX + 4] = "\\\\?\\";
    if (flags != 0) return fail(ERROR_INVALID_PARAMETER);
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)file);
    ssize_t used = readlink(link, target + 4, PATH_MAX - 1);
    if (used < 0) return fail(win32_error(errno));
    target[4 + used] = 0;
    uint32_t needed = to_utf16(target, buffer, length);
    if (!buffer || needed >= length) return needed + 1;
    return needed;
}
