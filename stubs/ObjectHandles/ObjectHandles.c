/*
 * Stand-in for ObjectHandles.dll, a Windows-only native library that lists and closes the handles
 * that processes hold on files. This one does the same for Linux from /proc. The Instrumentor
 * build compiles it with gcc into libObjectHandles.so beside Instrumentor.dll, where Mono finds it
 * for DllImport("ObjectHandles.dll").
 */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Calls found(pid, fd, path, data) for each descriptor of pid whose path starts with prefix. */
static int each_file(int pid, const char *prefix, void (*found)(int, int, const char *, void *), void *data)
{
    char dirPath[64], linkPath[PATH_MAX], target[PATH_MAX];
    struct dirent *entry;
    int count = 0;
    DIR *dir;

    snprintf(dirPath, sizeof dirPath, "/proc/%d/fd", pid);
    dir = opendir(dirPath);
    if (dir == NULL)
        return 0;
    while ((entry = readdir(dir)) != NULL)
    {
        ssize_t length;
        if (entry->d_name[0] == '.')
            continue;
        snprintf(linkPath, sizeof linkPath, "%s/%s", dirPath, entry->d_name);
        length = readlink(linkPath, target, sizeof target - 1);
        if (length <= 0)
            continue;
        target[length] = '\0';
        if (strncmp(target, prefix, strlen(prefix)) == 0)
        {
            found(pid, atoi(entry->d_name), target, data);
            count++;
        }
    }
    closedir(dir);
    return count;
}

struct listing { char *handles; int size; int used; };

/* Appends "<pid>/<fd>:<path>;", the text after the first ':' being the path. */
static void add_entry(int pid, int fd, const char *path, void *data)
{
    struct listing *list = data;
    int room = list->size - list->used;
    int length = snprintf(list->handles + list->used, room > 0 ? room : 0, "%d/%d:%s;", pid, fd, path);
    if (length < room)
        list->used += length;
}

/* Lists the open files of pid (of every process for -1) under name, less its trailing '*'. */
int GetHandles(int pid, char *handles, int nSize, char *error, char *type, char *name)
{
    struct listing list = { handles, nSize, 0 };
    char prefix[PATH_MAX];
    size_t length;
    int count = 0;

    snprintf(prefix, sizeof prefix, "%s", name);
    length = strlen(prefix);
    if (length > 0 && prefix[length - 1] == '*')
        prefix[length - 1] = '\0';
    handles[0] = '\0';

    if (pid != -1)
        return each_file(pid, prefix, add_entry, &list);

    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (proc == NULL)
    {
        snprintf(error, 256, "cannot read /proc");
        return 0;
    }
    while ((entry = readdir(proc)) != NULL)
    {
        if (entry->d_name[0] >= '1' && entry->d_name[0] <= '9')
            count += each_file(atoi(entry->d_name), prefix, add_entry, &list);
    }
    closedir(proc);
    return count;
}

struct closing { const char *path; int fds[1024]; int count; };

static void note_fd(int pid, int fd, const char *path, void *data)
{
    struct closing *closing = data;
    if (strcmp(path, closing->path) == 0 && closing->count < 1024)
        closing->fds[closing->count++] = fd;
}

/* Closes the descriptors of pid open on the path handle; only the calling process can do so. */
int CloseObjectHandleDirect(int pid, char *handle, char *error)
{
    struct closing closing = { handle, { 0 }, 0 };
    int i;

    if (pid != getpid())
    {
        snprintf(error, 256, "cannot close a descriptor of process %d from process %d", pid, getpid());
        return 0;
    }
    each_file(pid, handle, note_fd, &closing);
    for (i = 0; i < closing.count; i++)
        close(closing.fds[i]);
    if (closing.count == 0)
        snprintf(error, 256, "no descriptor is open on %s", handle);
    return closing.count > 0;
}
