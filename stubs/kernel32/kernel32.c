/*
 * Stand-in for the Windows host's kernel32 file mapping and console (see README, "Stand-ins"): the
 * functions ShareMemory.cs and SolsaFen's ObderelService call. A named mapping backed by the paging
 * file becomes a POSIX shared memory object of the same name, so another process that opens the
 * name sees the same bytes.
 * Handles are the descriptor plus one, as 0 means failure to the callers. The name is removed
 * when the handle that created it is closed.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/mman.h>
#include <sys/stat.h>

#define MAX_VIEWS 64

static struct { void *addr; size_t size; } g_views[MAX_VIEWS];
static struct { int fd; char name[256]; } g_created[MAX_VIEWS];

static void shm_name(const char *name, char *out, size_t n)
{
    size_t i;
    snprintf(out, n, "/%s", name);
    for (i = 1; out[i]; i++)
        if (out[i] == '/' || out[i] == '\\') out[i] = '_';
}

static intptr_t open_mapping(const char *name, int create, size_t size)
{
    char path[256];
    int fd;
    if (name == NULL) return 0;
    shm_name(name, path, sizeof(path));
    fd = shm_open(path, O_RDWR | (create ? O_CREAT : 0), 0600);
    if (fd < 0) return 0;
    if (create) {
        struct stat st;
        int i;
        if (fstat(fd, &st) == 0 && (size_t)st.st_size < size && ftruncate(fd, (off_t)size) != 0) {
            close(fd);
            return 0;
        }
        for (i = 0; i < MAX_VIEWS && g_created[i].name[0]; i++) ;
        if (i < MAX_VIEWS) {
            g_created[i].fd = fd;
            snprintf(g_created[i].name, sizeof(g_created[i].name), "%s", path);
        }
    }
    return (intptr_t)fd + 1;
}

intptr_t CreateFileMapping(uint32_t hFile, void *attributes, uint32_t protect,
                           uint32_t sizeHigh, uint32_t sizeLow, const char *name)
{
    (void)hFile; (void)attributes; (void)protect;
    return open_mapping(name, 1, ((size_t)sizeHigh << 32) | sizeLow);
}

intptr_t OpenFileMapping(int access, int inherit, const char *name)
{
    (void)access; (void)inherit;
    return open_mapping(name, 0, 0);
}

void *MapViewOfFile(intptr_t h, int access, int offHigh, int offLow, int bytes)
{
    struct stat st;
    size_t size = (size_t)bytes;
    int i;
    void *p;
    (void)access;
    if (h <= 0) return NULL;
    if (size == 0) {
        if (fstat((int)h - 1, &st) != 0) return NULL;
        size = (size_t)st.st_size;
    }
    for (i = 0; i < MAX_VIEWS && g_views[i].addr != NULL; i++) ;
    if (i == MAX_VIEWS) return NULL;
    p = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, (int)h - 1,
             (off_t)(((uint64_t)(uint32_t)offHigh << 32) | (uint32_t)offLow));
    if (p == MAP_FAILED) return NULL;
    g_views[i].addr = p;
    g_views[i].size = size;
    return p;
}

int UnmapViewOfFile(void *addr)
{
    int i;
    for (i = 0; i < MAX_VIEWS; i++)
        if (g_views[i].addr == addr && addr != NULL) {
            munmap(addr, g_views[i].size);
            g_views[i].addr = NULL;
            return 1;
        }
    return 0;
}

int CloseHandle(intptr_t h)
{
    int i;
    if (h <= 0) return 0;
    for (i = 0; i < MAX_VIEWS; i++)
        if (g_created[i].name[0] && g_created[i].fd == (int)h - 1) {
            shm_unlink(g_created[i].name);
            g_created[i].name[0] = 0;
        }
    return close((int)h - 1) == 0;
}

/* A process here already writes to the console of the program that started it, so attaching to it
 * and letting it go succeed with nothing to do. */
int AttachConsole(int pid)
{
    (void)pid;
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
