/*
 * Stand-in for the Windows host's kernel32.dll, built on Linux so that the project's DllImport
 * calls run unchanged (.NET finds it as libkernel32.dll.so). Only the entry points the project
 * calls are here, each doing the work with the Linux calls that match it: a handle is a file
 * descriptor, and the Win32 error code is left in errno, where Marshal.GetLastWin32Error reads
 * it. Not enforced: share modes, and a job's kill-on-close flag (it is kept, never acted on).
 * .NET on Linux asks for the names without the W suffix, so both are exported.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/stat.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu
#define MAX_JOBS 4096

typedef struct { uint32_t low, high; } filetime;
typedef struct
{
    uint32_t attributes;
    filetime creation, last_access, last_write;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} by_handle_information;
typedef struct { uint32_t attributes, tag; } attribute_tag_information;
typedef struct { int64_t process_time, job_time; uint32_t flags; } basic_limit;

/* What a job handle stands for: its limit flags and the process assigned to it. */
static struct { uint32_t flags; pid_t process; } jobs[MAX_JOBS];

static int fail(int error)
{
    errno = error;
    return 0;
}

static int win32_error(int unix_error)
{
    switch (unix_error)
    {
        case ENOENT: return 2;
        case ENOTDIR: return 3;
        case EMFILE: return 4;
        case EACCES: case EPERM: return 5;
        case ENAMETOOLONG: return 206;
        case ELOOP: return 1921;
        default: return 31;
    }
}

static size_t utf16_length(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0) length++;
    return length;
}

/* Converts between UTF-16LE and UTF-8; returns the bytes written or -1. */
static long convert(const char *to, const char *from, char *input, size_t in_bytes, char *output, size_t out_bytes)
{
    iconv_t converter = iconv_open(to, from);
    if (converter == (iconv_t)-1) return -1;
    size_t room = out_bytes;
    size_t result = iconv(converter, &input, &in_bytes, &output, &room);
    iconv_close(converter);
    return result == (size_t)-1 ? -1 : (long)(out_bytes - room);
}

static filetime to_filetime(struct timespec time)
{
    uint64_t ticks = (uint64_t)(time.tv_sec + 11644473600LL) * 10000000u + (uint64_t)time.tv_nsec / 100;
    filetime result = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return result;
}

static uint32_t attributes_of(const struct stat *status)
{
    if (S_ISLNK(status->st_mode)) return FILE_ATTRIBUTE_REPARSE_POINT;
    return S_ISDIR(status->st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096];
    long length = convert("UTF-8", "UTF-16LE", (char *)name, utf16_length(name) * 2, path, sizeof path - 1);
    if (length < 0) { errno = 123; return -1; }
    path[length] = 0;
    int reparse = (flags & FILE_FLAG_OPEN_REPARSE_POINT) != 0;
    /* FILE_READ_ATTRIBUTES alone reads no data, so a path open serves it. */
    int mode = (access & GENERIC_READ) ? O_RDONLY : O_PATH;
    int fd = open(path, mode | O_CLOEXEC | (reparse ? O_NOFOLLOW : 0));
    if (fd < 0 && reparse && errno == ELOOP) fd = open(path, O_PATH | O_NOFOLLOW | O_CLOEXEC);
    if (fd < 0) { errno = win32_error(errno); return -1; }
    struct stat status;
    if (fstat(fd, &status) != 0 || (S_ISDIR(status.st_mode) && !(flags & FILE_FLAG_BACKUP_SEMANTICS)))
    {
        close(fd);
        errno = 5;
        return -1;
    }
    return fd;
}
intptr_t CreateFile(const uint16_t *, uint32_t, uint32_t, void *, uint32_t, uint32_t, void *)
    __attribute__((alias("CreateFileW")));

int GetFileInformationByHandle(intptr_t handle, by_handle_information *information)
{
    struct stat status;
    if (fstat((int)handle, &status) != 0) return fail(6);
    memset(information, 0, sizeof *information);
    information->attributes = attributes_of(&status);
    information->creation = to_filetime(status.st_ctim);
    information->last_access = to_filetime(status.st_atim);
    information->last_write = to_filetime(status.st_mtim);
    information->volume = (uint32_t)status.st_dev;
    information->size_high = (uint32_t)((uint64_t)status.st_size >> 32);
    information->size_low = (uint32_t)status.st_size;
    information->links = (uint32_t)status.st_nlink;
    information->index_high = (uint32_t)((uint64_t)status.st_ino >> 32);
    information->index_low = (uint32_t)status.st_ino;
    return 1;
}

int GetFileInformationByHandleEx(intptr_t handle, int information_class, attribute_tag_information *information, uint32_t size)
{
    struct stat status;
    if (information_class != 9 || size < sizeof *information) return fail(87);
    if (fstat((int)handle, &status) != 0) return fail(6);
    information->attributes = attributes_of(&status);
    information->tag = S_ISLNK(status.st_mode) ? IO_REPARSE_TAG_SYMLINK : 0;
    return 1;
}

uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t capacity, uint32_t flags)
{
    char link[64], path[4096];
    uint16_t wide[4096];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t length = readlink(link, path, sizeof path);
    if (length < 0) return fail(6);
    long bytes = convert("UTF-16LE", "UTF-8", path, (size_t)length, (char *)wide, sizeof wide);
    if (bytes < 0) return fail(123);
    uint32_t characters = (uint32_t)(bytes / 2);
    if (characters >= capacity) return characters + 1;
    memcpy(buffer, wide, (size_t)bytes);
    buffer[characters] = 0;
    return characters;
}
uint32_t GetFinalPathNameByHandle(intptr_t, uint16_t *, uint32_t, uint32_t)
    __attribute__((alias("GetFinalPathNameByHandleW")));

int ReadFile(intptr_t handle, void *buffer, int count, int *read_count, void *overlapped)
{
    ssize_t result = read((int)handle, buffer, (size_t)count);
    if (result < 0) return fail(win32_error(errno));
    *read_count = (int)result;
    return 1;
}

intptr_t CreateJobObjectW(void *attributes, const uint16_t *name)
{
    int fd = eventfd(0, EFD_CLOEXEC);
    if (fd < 0) { errno = win32_error(errno); return -1; }
    if (fd >= MAX_JOBS) { close(fd); errno = 4; return -1; }
    jobs[fd].flags = 0;
    jobs[fd].process = 0;
    return fd;
}
intptr_t CreateJobObject(void *, const uint16_t *) __attribute__((alias("CreateJobObjectW")));

int SetInformationJobObject(intptr_t job, int information_class, const basic_limit *limits, uint32_t size)
{
    if (job < 0 || job >= MAX_JOBS) return fail(6);
    if (information_class != 9 || size < sizeof *limits) return fail(87);
    jobs[job].flags = limits->flags;
    return 1;
}

/* Process.Handle is no pid on Linux; the one caller passes the current process. */
int AssignProcessToJobObject(intptr_t job, void *process)
{
    if (job < 0 || job >= MAX_JOBS) return fail(6);
    jobs[job].process = getpid();
    return 1;
}

/* Ends every descendant of the job's process, found by parent ids, then the process itself. */
int TerminateJobObject(intptr_t job, uint32_t code)
{
    if (job < 0 || job >= MAX_JOBS || jobs[job].process == 0) return fail(6);
    size_t count = 0, capacity = 1024, members = 1;
    pid_t *pids = malloc(capacity * sizeof *pids), *parents = malloc(capacity * sizeof *parents);
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc != NULL && pids != NULL && parents != NULL && (entry = readdir(proc)) != NULL)
    {
        char path[64], line[512];
        int pid = atoi(entry->d_name), parent;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        FILE *file = fopen(path, "r");
        if (file == NULL) continue;
        char *end = fgets(line, sizeof line, file) ? strrchr(line, ')') : NULL;
        fclose(file);
        if (end == NULL || sscanf(end + 1, " %*c %d", &parent) != 1) continue;
        if (count == capacity)
        {
            capacity *= 2;
            pids = realloc(pids, capacity * sizeof *pids);
            parents = realloc(parents, capacity * sizeof *parents);
            if (pids == NULL || parents == NULL) break;
        }
        pids[count] = pid;
        parents[count++] = parent;
    }
    if (proc != NULL) closedir(proc);
    if (pids == NULL || parents == NULL) { free(pids); free(parents); return fail(8); }
    /* Gathers the job's tree breadth first: tree[0, members) is its process and every descendant. */
    pid_t *tree = malloc((count + 1) * sizeof *tree);
    if (tree == NULL) { free(pids); free(parents); return fail(8); }
    tree[0] = jobs[job].process;
    for (size_t scan = 0; scan < members; scan++)
        for (size_t index = 0; index < count; index++)
            if (parents[index] == tree[scan] && pids[index] != tree[0]) { tree[members++] = pids[index]; parents[index] = 0; }
    for (size_t index = 1; index < members; index++) kill(tree[index], SIGKILL);
    free(pids); free(parents); free(tree);
    if (jobs[job].process == getpid()) _exit((int)code);
    kill(jobs[job].process, SIGKILL);
    return 1;
}
