/*
 * Stand-in for the Dokan 2 user-mode library (dokan2.dll) that DokanNet P/Invokes.
 * There is no Dokan kernel driver on this machine: this library keeps the mounts in memory, checks
 * the mount point as the driver does (drive letter A-Z, free), holds the DOKAN_OPERATIONS table that
 * DokanNet hands over, and signals "file system closed" on unmount. The DokanStub* entries play the
 * part of the driver towards the file system: they call the operations (CreateFile, ReadFile, ...)
 * of a mounted drive the way the driver calls them for an application's I/O.
 * Strings are UTF-16 (WCHAR), as on Windows. Built by build.sh into libdokan2.dll.so.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <errno.h>

#define EXPORT __attribute__((visibility("default")))

typedef uint16_t WCHAR;
typedef int32_t NTSTATUS;

enum { DOKAN_SUCCESS = 0, DOKAN_DRIVE_LETTER_ERROR = -2, DOKAN_MOUNT_ERROR = -5,
       DOKAN_MOUNT_POINT_ERROR = -6, DOKAN_VERSION_ERROR = -7 };

#pragma pack(push, 4)
typedef struct {
    uint16_t Version;
    uint8_t SingleThread;
    uint32_t Options;
    uint64_t GlobalContext;
    const WCHAR *MountPoint;
    const WCHAR *UNCName;
    uint32_t Timeout;
    /* AllocationUnitSize, SectorSize, security descriptor: unused here */
} DOKAN_OPTIONS;

typedef struct {
    int64_t Context;
    uint64_t DokanContext;
    DOKAN_OPTIONS *DokanOptions;
    void *ProcessingContext;
    uint32_t ProcessId;
    uint8_t IsDirectory, DeletePending, PagingIo, SynchronousIo, Nocache, WriteToEndOfFile;
} DOKAN_FILE_INFO;

typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2], ftLastAccessTime[2], ftLastWriteTime[2];
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    WCHAR cFileName[260];
    WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;
#pragma pack(pop)

typedef int64_t (*FillFindData)(WIN32_FIND_DATAW *, DOKAN_FILE_INFO *);

/* The operations table, in DOKAN_OPERATIONS order (only the called ones are typed). */
typedef struct {
    NTSTATUS (*ZwCreateFile)(const WCHAR *, void *, uint32_t, uint32_t, uint32_t, uint32_t, uint32_t, DOKAN_FILE_INFO *);
    void (*Cleanup)(const WCHAR *, DOKAN_FILE_INFO *);
    void (*CloseFile)(const WCHAR *, DOKAN_FILE_INFO *);
    NTSTATUS (*ReadFile)(const WCHAR *, void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    NTSTATUS (*WriteFile)(const WCHAR *, const void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    NTSTATUS (*FlushFileBuffers)(const WCHAR *, DOKAN_FILE_INFO *);
    NTSTATUS (*GetFileInformation)(const WCHAR *, void *, DOKAN_FILE_INFO *);
    NTSTATUS (*FindFiles)(const WCHAR *, FillFindData, DOKAN_FILE_INFO *);
    void *FindFilesWithPattern;
    NTSTATUS (*SetFileAttributes)(const WCHAR *, uint32_t, DOKAN_FILE_INFO *);
    void *SetFileTime;
    NTSTATUS (*DeleteFile)(const WCHAR *, DOKAN_FILE_INFO *);
    NTSTATUS (*DeleteDirectory)(const WCHAR *, DOKAN_FILE_INFO *);
    NTSTATUS (*MoveFile)(const WCHAR *, const WCHAR *, int32_t, DOKAN_FILE_INFO *);
    NTSTATUS (*SetEndOfFile)(const WCHAR *, int64_t, DOKAN_FILE_INFO *);
    void *SetAllocationSize, *LockFile, *UnlockFile;
    NTSTATUS (*GetDiskFreeSpace)(int64_t *, int64_t *, int64_t *, DOKAN_FILE_INFO *);
    NTSTATUS (*GetVolumeInformation)(WCHAR *, uint32_t, uint32_t *, uint32_t *, uint32_t *, WCHAR *, uint32_t, DOKAN_FILE_INFO *);
    NTSTATUS (*Mounted)(const WCHAR *, DOKAN_FILE_INFO *);
    NTSTATUS (*Unmounted)(DOKAN_FILE_INFO *);
    void *GetFileSecurity, *SetFileSecurity, *FindStreams;
} DOKAN_OPERATIONS;

typedef struct Instance {
    DOKAN_OPTIONS *options;
    DOKAN_OPERATIONS *ops;
    WCHAR letter;
    int running;
    struct Instance *next;
} Instance;

typedef void (*WaitCallback)(void *context, uint8_t timedOut);

typedef struct {
    Instance *inst;
    WaitCallback callback;
    void *context;
    uint32_t ms;
    int cancelled;
} Wait;

/* An open file as the driver sees it: the file name and the DOKAN_FILE_INFO of that handle. */
typedef struct {
    Instance *inst;
    WCHAR name[1024];
    DOKAN_FILE_INFO info;
} StubHandle;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static Instance *instances; /* never freed: DokanNet may ask about a handle after closing it */

static WCHAR upper(WCHAR c) { return (c >= 'a' && c <= 'z') ? (WCHAR)(c - 32) : c; }

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void wcopy(WCHAR *dst, const WCHAR *src, size_t max)
{
    size_t n = wlen(src);
    if (n >= max) n = max - 1;
    memcpy(dst, src, n * sizeof(WCHAR));
    dst[n] = 0;
}

/* "X", "X:" or "X:\" gives 'X'; 0 when it is no drive-letter form; '?' for a bad letter. */
static WCHAR drive_letter(const WCHAR *mp)
{
    size_t n = wlen(mp);
    if (n == 0 || n > 3 || (n >= 2 && mp[1] != ':') || (n == 3 && mp[2] != '\\')) return 0;
    WCHAR c = upper(mp[0]);
    return (c >= 'A' && c <= 'Z') ? c : '?';
}

static Instance *find_running(WCHAR letter)
{
    for (Instance *i = instances; i; i = i->next)
        if (i->running && i->letter == letter) return i;
    return NULL;
}

static void stop(Instance *inst)
{
    int was;
    pthread_mutex_lock(&lock);
    was = inst->running;
    inst->running = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    if (was && inst->ops->Unmounted) {
        DOKAN_FILE_INFO fi = {0};
        fi.DokanOptions = inst->options;
        inst->ops->Unmounted(&fi);
    }
}

EXPORT void DokanInit(void) {}
EXPORT void DokanShutdown(void) {}
EXPORT uint32_t DokanVersion(void) { return 230; }
EXPORT uint32_t DokanDriverVersion(void) { return 230; }
EXPORT int32_t DokanResetTimeout(uint32_t timeout, DOKAN_FILE_INFO *fi) { (void)timeout; (void)fi; return 1; }
EXPORT void *DokanOpenRequestorToken(DOKAN_FILE_INFO *fi) { (void)fi; return NULL; }
EXPORT NTSTATUS DokanNtStatusFromWin32(int32_t err)
{
    switch (err) {
    case 0: return 0;
    case 2: return (NTSTATUS)0xC0000034;  /* file not found */
    case 3: return (NTSTATUS)0xC000003A;  /* path not found */
    case 5: return (NTSTATUS)0xC0000022;  /* access denied */
    case 32: return (NTSTATUS)0xC0000043; /* sharing violation */
    case 80: case 183: return (NTSTATUS)0xC0000035; /* exists */
    default: return (NTSTATUS)0xC0000001;
    }
}

EXPORT int32_t DokanCreateFileSystem(DOKAN_OPTIONS *options, DOKAN_OPERATIONS *ops, Instance **handle)
{
    *handle = NULL;
    if (options->Version < 200) return DOKAN_VERSION_ERROR;
    WCHAR letter = drive_letter(options->MountPoint);
    if (letter == '?') return DOKAN_DRIVE_LETTER_ERROR;
    if (letter == 0) return DOKAN_MOUNT_POINT_ERROR;
    pthread_mutex_lock(&lock);
    if (find_running(letter)) {
        pthread_mutex_unlock(&lock);
        return DOKAN_MOUNT_ERROR;
    }
    Instance *inst = calloc(1, sizeof(Instance));
    inst->options = options;
    inst->ops = ops;
    inst->letter = letter;
    inst->running = 1;
    inst->next = instances;
    instances = inst;
    pthread_mutex_unlock(&lock);
    if (ops->Mounted) {
        DOKAN_FILE_INFO fi = {0};
        fi.DokanOptions = options;
        ops->Mounted(options->MountPoint, &fi);
    }
    *handle = inst;
    return DOKAN_SUCCESS;
}

EXPORT int32_t DokanMain(DOKAN_OPTIONS *options, DOKAN_OPERATIONS *ops)
{
    Instance *inst;
    int32_t status = DokanCreateFileSystem(options, ops, &inst);
    if (status != DOKAN_SUCCESS) return status;
    pthread_mutex_lock(&lock);
    while (inst->running) pthread_cond_wait(&changed, &lock);
    pthread_mutex_unlock(&lock);
    return DOKAN_SUCCESS;
}

EXPORT void DokanCloseHandle(Instance *inst) { if (inst) stop(inst); }

EXPORT int32_t DokanIsFileSystemRunning(Instance *inst)
{
    pthread_mutex_lock(&lock);
    int r = inst && inst->running;
    pthread_mutex_unlock(&lock);
    return r;
}

/* Waits until the instance stops or ms pass (0xFFFFFFFF: for ever); 1 when it timed out. */
static int wait_closed(Instance *inst, uint32_t ms)
{
    struct timespec until;
    int timedOut = 0;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    while (inst->running && !timedOut) {
        if (ms == 0xFFFFFFFFu) pthread_cond_wait(&changed, &lock);
        else timedOut = pthread_cond_timedwait(&changed, &lock, &until) == ETIMEDOUT && inst->running;
    }
    pthread_mutex_unlock(&lock);
    return timedOut;
}

EXPORT uint32_t DokanWaitForFileSystemClosed(Instance *inst, uint32_t ms)
{
    return (inst && wait_closed(inst, ms)) ? 258u /* WAIT_TIMEOUT */ : 0u;
}

static void *wait_thread(void *arg)
{
    Wait *w = arg;
    int timedOut = wait_closed(w->inst, w->ms);
    if (!w->cancelled) w->callback(w->context, (uint8_t)timedOut);
    free(w);
    return NULL;
}

EXPORT int32_t DokanRegisterWaitForFileSystemClosed(Instance *inst, Wait **waitHandle, WaitCallback callback, void *context, uint32_t ms)
{
    pthread_t t;
    Wait *w = calloc(1, sizeof(Wait));
    w->inst = inst;
    w->callback = callback;
    w->context = context;
    w->ms = ms;
    *waitHandle = w;
    if (pthread_create(&t, NULL, wait_thread, w) != 0) {
        free(w);
        *waitHandle = NULL;
        return 0;
    }
    pthread_detach(t);
    return 1;
}

/* Called by DokanNet from inside the callback itself: the wait ends when the callback returns. */
EXPORT int32_t DokanUnregisterWaitForFileSystemClosed(Wait *w, int32_t waitForCallbacks) { (void)w; (void)waitForCallbacks; return 1; }

EXPORT int32_t DokanRemoveMountPoint(const WCHAR *mountPoint)
{
    WCHAR letter = drive_letter(mountPoint);
    pthread_mutex_lock(&lock);
    Instance *inst = letter ? find_running(letter) : NULL;
    pthread_mutex_unlock(&lock);
    if (!inst) return 0;
    stop(inst);
    return 1;
}

EXPORT int32_t DokanUnmount(WCHAR driveLetter)
{
    WCHAR mp[2] = { driveLetter, 0 };
    return DokanRemoveMountPoint(mp);
}

/* Kernel ZwCreateFile arguments to the CreateFile form, as dokan2.dll maps them. */
EXPORT void DokanMapKernelToUserCreateFileFlags(uint32_t desiredAccess, uint32_t fileAttributes, uint32_t createOptions, uint32_t createDisposition,
    uint32_t *outDesiredAccess, int32_t *outFileAttributesAndFlags, int32_t *outCreationDisposition)
{
    const uint32_t GENERIC_READ_ = 0x80000000u, GENERIC_WRITE_ = 0x40000000u, GENERIC_EXECUTE_ = 0x20000000u, GENERIC_ALL_ = 0x10000000u;
    const uint32_t FILE_GENERIC_READ_ = 0x120089u, FILE_GENERIC_WRITE_ = 0x120116u, FILE_GENERIC_EXECUTE_ = 0x1200A0u, FILE_ALL_ACCESS_ = 0x1F01FFu;
    if (outFileAttributesAndFlags) {
        uint32_t f = fileAttributes;
        if (createOptions & 0x00000002u) f |= 0x80000000u; /* FILE_WRITE_THROUGH -> FILE_FLAG_WRITE_THROUGH */
        if (createOptions & 0x00000004u) f |= 0x08000000u; /* FILE_SEQUENTIAL_ONLY -> SEQUENTIAL_SCAN */
        if (createOptions & 0x00000800u) f |= 0x10000000u; /* FILE_RANDOM_ACCESS */
        if (createOptions & 0x00000008u) f |= 0x20000000u; /* FILE_NO_INTERMEDIATE_BUFFERING -> NO_BUFFERING */
        if (createOptions & 0x00200000u) f |= 0x00200000u; /* FILE_OPEN_REPARSE_POINT */
        if (createOptions & 0x00001000u) f |= 0x04000000u; /* FILE_DELETE_ON_CLOSE */
        if (createOptions & 0x00004000u) f |= 0x02000000u; /* FILE_OPEN_FOR_BACKUP_INTENT -> BACKUP_SEMANTICS */
        if (!(createOptions & 0x00000030u)) f |= 0x40000000u; /* no FILE_SYNCHRONOUS_IO_* -> FILE_FLAG_OVERLAPPED */
        *outFileAttributesAndFlags = (int32_t)f;
    }
    if (outCreationDisposition) {
        switch (createDisposition) {
        case 2: *outCreationDisposition = 1; break; /* FILE_CREATE -> CREATE_NEW */
        case 1: *outCreationDisposition = 3; break; /* FILE_OPEN -> OPEN_EXISTING */
        case 3: *outCreationDisposition = 4; break; /* FILE_OPEN_IF -> OPEN_ALWAYS */
        case 4: *outCreationDisposition = 5; break; /* FILE_OVERWRITE -> TRUNCATE_EXISTING */
        case 0: case 5: *outCreationDisposition = 2; break; /* FILE_SUPERSEDE, FILE_OVERWRITE_IF -> CREATE_ALWAYS */
        default: *outCreationDisposition = 0; break;
        }
    }
    if (outDesiredAccess) {
        uint32_t a = desiredAccess;
        int r = (a & FILE_GENERIC_READ_) == FILE_GENERIC_READ_, w = (a & FILE_GENERIC_WRITE_) == FILE_GENERIC_WRITE_;
        int x = (a & FILE_GENERIC_EXECUTE_) == FILE_GENERIC_EXECUTE_, all = (a & FILE_ALL_ACCESS_) == FILE_ALL_ACCESS_;
        if (r) a = (a & ~FILE_GENERIC_READ_) | GENERIC_READ_;
        if (w) a = (a & ~FILE_GENERIC_WRITE_) | GENERIC_WRITE_;
        if (x) a = (a & ~FILE_GENERIC_EXECUTE_) | GENERIC_EXECUTE_;
        if (all) a = (a & ~FILE_ALL_ACCESS_) | GENERIC_ALL_;
        *outDesiredAccess = a;
    }
}

EXPORT int32_t DokanNotifyCreate(Instance *i, const WCHAR *p, int32_t d) { (void)p; (void)d; return DokanIsFileSystemRunning(i); }
EXPORT int32_t DokanNotifyDelete(Instance *i, const WCHAR *p, int32_t d) { (void)p; (void)d; return DokanIsFileSystemRunning(i); }
EXPORT int32_t DokanNotifyUpdate(Instance *i, const WCHAR *p) { (void)p; return DokanIsFileSystemRunning(i); }
EXPORT int32_t DokanNotifyXAttrUpdate(Instance *i, const WCHAR *p) { (void)p; return DokanIsFileSystemRunning(i); }
EXPORT int32_t DokanNotifyRename(Instance *i, const WCHAR *o, const WCHAR *n, int32_t d, int32_t s) { (void)o; (void)n; (void)d; (void)s; return DokanIsFileSystemRunning(i); }

/* ---- The driver side: application I/O on a mounted drive, turned into operation calls. ---- */

/* Opens fileName (e.g. "\dir\a.txt") on the drive mounted at mountPoint, with the kernel's
 * ZwCreateFile arguments; returns the handle, or NULL with *status set. */
EXPORT StubHandle *DokanStubCreateFile(const WCHAR *mountPoint, const WCHAR *fileName, uint32_t desiredAccess, uint32_t fileAttributes,
    uint32_t shareAccess, uint32_t createDisposition, uint32_t createOptions, uint32_t processId, NTSTATUS *status)
{
    WCHAR letter = drive_letter(mountPoint);
    pthread_mutex_lock(&lock);
    Instance *inst = letter ? find_running(letter) : NULL;
    pthread_mutex_unlock(&lock);
    if (!inst) { *status = (NTSTATUS)0xC000003A; return NULL; }
    StubHandle *h = calloc(1, sizeof(StubHandle));
    h->inst = inst;
    wcopy(h->name, fileName, 1024);
    h->info.DokanOptions = inst->options;
    h->info.ProcessId = processId;
    h->info.IsDirectory = (createOptions & 0x1u) ? 1 : 0; /* FILE_DIRECTORY_FILE */
    h->info.SynchronousIo = (createOptions & 0x30u) ? 1 : 0;
    *status = inst->ops->ZwCreateFile(h->name, NULL, desiredAccess, fileAttributes, shareAccess, createDisposition, createOptions, &h->info);
    /* an existing file opened with FILE_SUPERSEDE, FILE_OPEN_IF or FILE_OVERWRITE_IF: opened, not an error */
    if (*status == (NTSTATUS)0xC0000035 && (createDisposition == 0 || createDisposition == 3 || createDisposition == 5)) *status = 0;
    if (*status != 0) {
        free(h);
        return NULL;
    }
    return h;
}

EXPORT NTSTATUS DokanStubReadFile(StubHandle *h, void *buffer, uint32_t length, int64_t offset, int32_t *read)
{
    *read = 0;
    return h->inst->ops->ReadFile(h->name, buffer, length, read, offset, &h->info);
}

EXPORT NTSTATUS DokanStubWriteFile(StubHandle *h, const void *buffer, uint32_t length, int64_t offset, int32_t *written)
{
    *written = 0;
    h->info.WriteToEndOfFile = offset < 0;
    return h->inst->ops->WriteFile(h->name, buffer, length, written, offset, &h->info);
}

/* BY_HANDLE_FILE_INFORMATION into info (52 bytes). */
EXPORT NTSTATUS DokanStubGetFileInformation(StubHandle *h, void *info)
{
    return h->inst->ops->GetFileInformation(h->name, info, &h->info);
}

static __thread WCHAR *list_buf;
static __thread uint32_t list_len, list_max;

static int64_t fill(WIN32_FIND_DATAW *fd, DOKAN_FILE_INFO *fi)
{
    (void)fi;
    size_t n = wlen(fd->cFileName);
    if (list_len + n + 1 < list_max) {
        memcpy(list_buf + list_len, fd->cFileName, n * sizeof(WCHAR));
        list_len += (uint32_t)n;
        list_buf[list_len++] = '\n';
        list_buf[list_len] = 0;
    }
    return 0;
}

/* Lists the directory opened as h into names, one name per line. */
EXPORT NTSTATUS DokanStubFindFiles(StubHandle *h, WCHAR *names, uint32_t maxChars)
{
    list_buf = names;
    list_len = 0;
    list_max = maxChars;
    if (maxChars) names[0] = 0;
    return h->inst->ops->FindFiles(h->name, fill, &h->info);
}

/* FileDispositionInformation: asks the file system whether h may be deleted and marks it delete-pending. */
EXPORT NTSTATUS DokanStubSetDeletePending(StubHandle *h)
{
    NTSTATUS s = h->info.IsDirectory ? h->inst->ops->DeleteDirectory(h->name, &h->info) : h->inst->ops->DeleteFile(h->name, &h->info);
    if (s == 0) h->info.DeletePending = 1;
    return s;
}

EXPORT NTSTATUS DokanStubMoveFile(StubHandle *h, const WCHAR *newName, int32_t replace)
{
    NTSTATUS s = h->inst->ops->MoveFile(h->name, newName, replace, &h->info);
    if (s == 0) wcopy(h->name, newName, 1024);
    return s;
}

EXPORT NTSTATUS DokanStubSetEndOfFile(StubHandle *h, int64_t length)
{
    return h->inst->ops->SetEndOfFile(h->name, length, &h->info);
}

EXPORT NTSTATUS DokanStubSetFileAttributes(StubHandle *h, uint32_t attributes)
{
    return h->inst->ops->SetFileAttributes(h->name, attributes, &h->info);
}

EXPORT NTSTATUS DokanStubGetDiskFreeSpace(StubHandle *h, int64_t *freeAvail, int64_t *total, int64_t *totalFree)
{
    return h->inst->ops->GetDiskFreeSpace(freeAvail, total, totalFree, &h->info);
}

EXPORT NTSTATUS DokanStubGetVolumeInformation(StubHandle *h, WCHAR *label, uint32_t labelChars, WCHAR *fsName, uint32_t fsNameChars)
{
    uint32_t serial = 0, maxComponent = 0, flags = 0;
    return h->inst->ops->GetVolumeInformation(label, labelChars, &serial, &maxComponent, &flags, fsName, fsNameChars, &h->info);
}

/* The application closes its handle: Cleanup, then CloseFile, as the driver sends them. */
EXPORT void DokanStubCloseHandle(StubHandle *h)
{
    h->inst->ops->Cleanup(h->name, &h->info);
    h->inst->ops->CloseFile(h->name, &h->info);
    free(h);
}
