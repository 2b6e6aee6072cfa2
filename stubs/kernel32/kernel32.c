/* Stand-in for four calls of Windows' kernel32.dll on Linux (CreateFileMappingW, MapViewOfFile,
   UnmapViewOfFile, CloseHandle), as MemFileHelper declares them: named shared memory over POSIX shm,
   so the block "name" is /dev/shm/name. Handles are file descriptors; 0 is failure. */
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

struct view
{
    void *address;
    size_t size;
    struct view *next;
};

static struct view *views;

int CreateFileMappingW(int hFile, int security_attributes, int protect, int size_high, int size_low, const char *fileName)
{
    char name[256] = "/";
    struct stat st;
    off_t size = ((off_t)size_high << 32) | (unsigned int)size_low;
    int fd;

    if (hFile != -1 || fileName == NULL)
        return 0;
    strncat(name, fileName, sizeof name - 2);
    fd = shm_open(name, O_RDWR | O_CREAT, 0666);
    if (fd < 0)
        return 0;
    if (fstat(fd, &st) != 0 || (st.st_size < size && ftruncate(fd, size) != 0))
    {
        close(fd);
        return 0;
    }
    return fd;
}

void *MapViewOfFile(int hFile, int access, int offsetHigh, int offsetLow, int size)
{
    off_t offset = ((off_t)offsetHigh << 32) | (unsigned int)offsetLow;
    void *address = mmap(NULL, size, PROT_READ | PROT_WRITE, MAP_SHARED, hFile, offset);
    struct view *view;

    if (address == MAP_FAILED)
        return NULL;
    if ((view = malloc(sizeof *view)) == NULL)
    {
        munmap(address, size);
        return NULL;
    }
    view->address = address;
    view->size = size;
    view->next = views;
    views = view;
    return address;
}

int UnmapViewOfFile(void *address)
{
    struct view **link;

    for (link = &views; *link != NULL; link = &(*link)->next)
    {
        if ((*link)->address == address)
        {
            struct view *view = *link;
            int unmapped = munmap(view->address, view->size) == 0;
            *link = view->next;
            free(view);
            return unmapped;
        }
    }
    return 0;
}

int CloseHandle(int hFile)
{
    return close(hFile) == 0;
}
