/*
 * Stand-in for the kernel32 and advapi32 calls that Core.Shared.Utilities declares, for systems
 * without Windows. Mono loads it for kernel32.dll and advapi32.dll through the dllmap in
 * Core.Shared.Utilities.dll.config. It does the real work with POSIX means:
 * - named auto-reset events (CreateEvent, SetEvent, PulseEvent, WaitForSingleObject) are named
 *   semaphores that hold at most one count;
 * - a named file mapping (CreateFileMapping, MapViewOfFile, UnmapViewOfFile) is POSIX shared
 *   memory, so processes share it as they do on Windows;
 * - CloseHandle closes either; the process that created a named object removes its name again;
 * - the security descriptor calls only fill in the descriptor;
 * - GetDiskFreeSpaceEx reads statvfs;
 * - OutputDebugString writes a debug string through the DBWIN objects, as Windows does.
 */
#include <errno.h>
#include <fcntl.h>
#include <sched.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/statvfs.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WAIT_OBJECT_0 0
#define WAIT_TIMEOUT 0x102
#define WAIT_FAILED 0xFFFFFFFFu
#define INFINITE 0xFFFFFFFFu
#define FILE_MAP_WRITE 0x2
#define SE_DACL_PRESENT 0x4
#define SE_DACL_DEFAULTED 0x8
#define DBWIN_BUFFER_SIZE 4096
#define DBWIN_TIMEOUT_MS 10000

typedef int32_t BOOL;

enum kind { EVENT, MAPPING };

/* What a HANDLE points to. */
struct object {
    enum kind kind;
    char name[256];
    int created;
    sem_t *semaphore;
    int descriptor;
    size_t size;
};

/* A mapped view, so that UnmapViewOfFile knows its length. */
struct view {
    void *address;
    size_t length;
    struct view *next;
};

static struct view *views;

/* Same layout as the SECURITY_DESCRIPTOR struct that DebugMonitor passes. */
struct security_descriptor {
    uint8_t revision;
    uint8_t size;
    int16_t control;
    void *owner;
    void *group;
    void *sacl;
    void *dacl;
};

static void posix_name(char *target, size_t size, const char *name)
{
    snprintf(target, size, "/%s", name);
}

static struct object *new_object(enum kind kind, const char *name)
{
    struct object *object = calloc(1, sizeof *object);
    if (object == NULL)
        return NULL;
    object->kind = kind;
    object->descriptor = -1;
    posix_name(object->name, sizeof object->name, name);
    return object;
}

void *CreateEvent(void *attributes, BOOL manualReset, BOOL initialState, const char *name)
{
    (void)attributes;
    (void)manualReset;
    if (name == NULL) {
        errno = EINVAL;
        return NULL;
    }
    struct object *event = new_object(EVENT, name);
    if (event == NULL)
        return NULL;
    event->semaphore = sem_open(event->name, O_CREAT | O_EXCL, 0666, initialState ? 1 : 0);
    if (event->semaphore != SEM_FAILED) {
        event->created = 1;
    } else if (errno == EEXIST) {
        event->semaphore = sem_open(event->name, 0);
    }
    if (event->semaphore == SEM_FAILED) {
        free(event);
        return NULL;
    }
    return event;
}

BOOL SetEvent(void *handle)
{
    struct object *event = handle;
    int value;
    if (event == NULL || event->kind != EVENT || sem_getvalue(event->semaphore, &value) != 0)
        return 0;
    /* An event that is already set stays set once. */
    return value > 0 || sem_post(event->semaphore) == 0;
}

BOOL PulseEvent(void *handle)
{
    struct object *event = handle;
    if (!SetEvent(handle))
        return 0;
    /* Lets a waiter take the count, then resets the event if none did. */
    sched_yield();
    while (sem_trywait(event->semaphore) == 0)
        ;
    return 1;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    struct object *event = handle;
    if (event == NULL || event->kind != EVENT)
        return WAIT_FAILED;
    int result;
    if (milliseconds == INFINITE) {
        while ((result = sem_wait(event->semaphore)) != 0 && errno == EINTR)
            ;
    } else {
        struct timespec deadline;
        clock_gettime(CLOCK_REALTIME, &deadline);
        deadline.tv_sec += milliseconds / 1000;
        deadline.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
        if (deadline.tv_nsec >= 1000000000L) {
            deadline.tv_sec++;
            deadline.tv_nsec -= 1000000000L;
        }
        while ((result = sem_timedwait(event->semaphore, &deadline)) != 0 && errno == EINTR)
            ;
        if (result != 0 && errno == ETIMEDOUT)
            return WAIT_TIMEOUT;
    }
    return result == 0 ? WAIT_OBJECT_0 : WAIT_FAILED;
}

void *CreateFileMapping(void *file, void *attributes, uint32_t protection, uint32_t sizeHigh, uint32_t sizeLow, const char *name)
{
    (void)file;
    (void)attributes;
    (void)protection;
    if (name == NULL) {
        errno = EINVAL;
        return NULL;
    }
    struct object *mapping = new_object(MAPPING, name);
    if (mapping == NULL)
        return NULL;
    mapping->size = ((size_t)sizeHigh << 32) | sizeLow;
    mapping->descriptor = shm_open(mapping->name, O_RDWR | O_CREAT | O_EXCL, 0666);
    if (mapping->descriptor >= 0) {
        mapping->created = 1;
        if (ftruncate(mapping->descriptor, (off_t)mapping->size) != 0) {
            close(mapping->descriptor);
            shm_unlink(mapping->name);
            free(mapping);
            return NULL;
        }
    } else if (errno == EEXIST) {
        mapping->descriptor = shm_open(mapping->name, O_RDWR, 0666);
    }
    if (mapping->descriptor < 0) {
        free(mapping);
        return NULL;
    }
    return mapping;
}

void *MapViewOfFile(void *handle, uint32_t access, uint32_t offsetHigh, uint32_t offsetLow, uint32_t length)
{
    struct object *mapping = handle;
    if (mapping == NULL || mapping->kind != MAPPING) {
        errno = EINVAL;
        return NULL;
    }
    size_t size = length != 0 ? length : mapping->size;
    int protection = (access & FILE_MAP_WRITE) ? PROT_READ | PROT_WRITE : PROT_READ;
    void *address = mmap(NULL, size, protection, MAP_SHARED, mapping->descriptor, (off_t)(((uint64_t)offsetHigh << 32) | offsetLow));
    if (address == MAP_FAILED)
        return NULL;
    struct view *view = malloc(sizeof *view);
    if (view == NULL) {
        munmap(address, size);
        return NULL;
    }
    view->address = address;
    view->length = size;
    view->next = views;
    views = view;
    return address;
}

BOOL UnmapViewOfFile(void *address)
{
    for (struct view **link = &views; *link != NULL; link = &(*link)->next) {
        struct view *view = *link;
        if (view->address == address) {
            *link = view->next;
            BOOL unmapped = munmap(view->address, view->length) == 0;
            free(view);
            return unmapped;
        }
    }
    errno = EINVAL;
    return 0;
}

BOOL CloseHandle(void *handle)
{
    struct object *object = handle;
    if (object == NULL)
        return 0;
    if (object->kind == EVENT) {
        sem_close(object->semaphore);
        if (object->created)
            sem_unlink(object->name);
    } else {
        close(object->descriptor);
        if (object->created)
            shm_unlink(object->name);
    }
    free(object);
    return 1;
}

BOOL InitializeSecurityDescriptor(struct security_descriptor *descriptor, uint32_t revision)
{
    memset(descriptor, 0, sizeof *descriptor);
    descriptor->revision = (uint8_t)revision;
    return 1;
}

BOOL SetSecurityDescriptorDacl(struct security_descriptor *descriptor, BOOL daclPresent, void *dacl, BOOL daclDefaulted)
{
    descriptor->control = (int16_t)((descriptor->control & ~(SE_DACL_PRESENT | SE_DACL_DEFAULTED))
        | (daclPresent ? SE_DACL_PRESENT : 0) | (daclDefaulted ? SE_DACL_DEFAULTED : 0));
    descriptor->dacl = daclPresent ? dacl : NULL;
    return 1;
}

BOOL GetDiskFreeSpaceEx(const char *path, uint64_t *freeBytesAvailable, uint64_t *totalNumberOfBytes, uint64_t *totalNumberOfFreeBytes)
{
    struct statvfs status;
    if (statvfs(path != NULL ? path : ".", &status) != 0)
        return 0;
    if (freeBytesAvailable != NULL)
        *freeBytesAvailable = (uint64_t)status.f_bavail * status.f_frsize;
    if (totalNumberOfBytes != NULL)
        *totalNumberOfBytes = (uint64_t)status.f_blocks * status.f_frsize;
    if (totalNumberOfFreeBytes != NULL)
        *totalNumberOfFreeBytes = (uint64_t)status.f_bfree * status.f_frsize;
    return 1;
}

/*
 * As on Windows: when a debug monitor has created the DBWIN objects, wait until its buffer is
 * free, write this process's id and the text into it, and tell the monitor that data is ready.
 * Without a monitor nothing is written.
 */
void OutputDebugString(const char *text)
{
    char name[256];
    posix_name(name, sizeof name, "DBWIN_BUFFER_READY");
    sem_t *bufferReady = sem_open(name, 0);
    if (bufferReady == SEM_FAILED)
        return;
    posix_name(name, sizeof name, "DBWIN_DATA_READY");
    sem_t *dataReady = sem_open(name, 0);
    posix_name(name, sizeof name, "DBWIN_BUFFER");
    int descriptor = shm_open(name, O_RDWR, 0666);
    if (dataReady != SEM_FAILED && descriptor >= 0) {
        struct object event = { .kind = EVENT, .semaphore = bufferReady };
        if (WaitForSingleObject(&event, DBWIN_TIMEOUT_MS) == WAIT_OBJECT_0) {
            char *buffer = mmap(NULL, DBWIN_BUFFER_SIZE, PROT_READ | PROT_WRITE, MAP_SHARED, descriptor, 0);
            if (buffer != MAP_FAILED) {
                int32_t processId = (int32_t)getpid();
                memcpy(buffer, &processId, sizeof processId);
                strncpy(buffer + sizeof processId, text != NULL ? text : "", DBWIN_BUFFER_SIZE - sizeof processId - 1);
                buffer[DBWIN_BUFFER_SIZE - 1] = '\0';
                munmap(buffer, DBWIN_BUFFER_SIZE);
                struct object data = { .kind = EVENT, .semaphore = dataReady };
                SetEvent(&data);
            }
        }
    }
    if (descriptor >= 0)
        close(descriptor);
    if (dataReady != SEM_FAILED)
        sem_close(dataReady);
    sem_close(bufferReady);
}
