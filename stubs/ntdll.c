/*
 * Stand-in for the Windows host's ntdll.dll, built on Linux so that the project's DllImport
 * calls run unchanged (.NET finds it as libntdll.dll.so). NtCreateFile opens or creates one folder
 * relative to RootDirectory, a file descriptor, with mkdirat and openat, never following a link;
 * RtlNtStatusToDosError maps the statuses it returns to Win32 codes. Share modes and case-insensitive
 * lookup are not emulated.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define STATUS_SUCCESS 0x00000000u
#define STATUS_UNSUCCESSFUL 0xC0000001u
#define STATUS_ACCESS_DENIED 0xC0000022u
#define STATUS_OBJECT_NAME_INVALID 0xC0000033u
#define STATUS_OBJECT_NAME_NOT_FOUND 0xC0000034u
#define STATUS_OBJECT_PATH_NOT_FOUND 0xC000003Au
#define STATUS_NOT_A_DIRECTORY 0xC0000103u
#define STATUS_REPARSE_POINT_ENCOUNTERED 0xC000050Bu
#define FILE_OPEN_IF 3u
#define FILE_DIRECTORY_FILE 0x00000001u
#define FILE_OPEN_REPARSE_POINT 0x00200000u

typedef struct { uint16_t length, maximum_length; uint16_t *buffer; } unicode_string;
typedef struct
{
    int32_t length;
    intptr_t root_directory;
    unicode_string *object_name;
    uint32_t attributes;
    void *security_descriptor, *security_quality_of_service;
} object_attributes;
typedef struct { intptr_t status, information; } io_status_block;

static uint32_t status_of(int unix_error)
{
    switch (unix_error)
    {
        case ENOENT: return STATUS_OBJECT_NAME_NOT_FOUND;
        case ENOTDIR: return STATUS_NOT_A_DIRECTORY;
        case EACCES: case EPERM: return STATUS_ACCESS_DENIED;
        case ELOOP: return STATUS_REPARSE_POINT_ENCOUNTERED;
        default: return STATUS_UNSUCCESSFUL;
    }
}

int32_t NtCreateFile(intptr_t *handle, uint32_t access, const object_attributes *attributes, io_status_block *io_status,
    void *allocation_size, uint32_t file_attributes, uint32_t share, uint32_t disposition, uint32_t options,
    void *ea_buffer, uint32_t ea_length)
{
    char name[4096];
    char *input = (char *)attributes->object_name->buffer, *output = name;
    size_t in_bytes = attributes->object_name->length, room = sizeof name - 1;
    *handle = 0;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (converter == (iconv_t)-1) return (int32_t)STATUS_UNSUCCESSFUL;
    size_t converted = iconv(converter, &input, &in_bytes, &output, &room);
    iconv_close(converter);
    if (converted == (size_t)-1) return (int32_t)STATUS_OBJECT_NAME_INVALID;
    *output = 0;
    int root = attributes->root_directory == 0 ? AT_FDCWD : (int)attributes->root_directory;
    int directory = (options & FILE_DIRECTORY_FILE) != 0;
    uint32_t information = 1; /* FILE_OPENED */
    if (directory && disposition == FILE_OPEN_IF)
    {
        if (mkdirat(root, name, 0777) == 0) information = 2; /* FILE_CREATED */
        else if (errno != EEXIST) return (int32_t)(errno == ENOENT ? STATUS_OBJECT_PATH_NOT_FOUND : status_of(errno));
    }
    int fd = openat(root, name, O_RDONLY | O_NOFOLLOW | O_CLOEXEC | (directory ? O_DIRECTORY : 0));
    if (fd < 0)
    {
        int error = errno;
        struct stat status;
        if (fstatat(root, name, &status, AT_SYMLINK_NOFOLLOW) != 0 || !S_ISLNK(status.st_mode)) return (int32_t)status_of(error);
        /* A link is opened itself only when asked for; otherwise the lookup stops at it. */
        if (!(options & FILE_OPEN_REPARSE_POINT)) return (int32_t)STATUS_REPARSE_POINT_ENCOUNTERED;
        fd = openat(root, name, O_PATH | O_NOFOLLOW | O_CLOEXEC);
        if (fd < 0) return (int32_t)status_of(errno);
    }
    *handle = fd;
    io_status->status = STATUS_SUCCESS;
    io_status->information = information;
    return (int32_t)STATUS_SUCCESS;
}

uint32_t RtlNtStatusToDosError(int32_t status)
{
    switch ((uint32_t)status)
    {
        case STATUS_SUCCESS: return 0;
        case STATUS_UNSUCCESSFUL: return 31;
        case STATUS_ACCESS_DENIED: return 5;
        case STATUS_OBJECT_NAME_INVALID: return 123;
        case STATUS_OBJECT_NAME_NOT_FOUND: return 2;
        case STATUS_OBJECT_PATH_NOT_FOUND: return 3;
        case STATUS_NOT_A_DIRECTORY: return 267;
        case STATUS_REPARSE_POINT_ENCOUNTERED: return 4395;
        default: return 317;
    }
}
