/* Stand-in for the Windows print spooler (winspool.drv), built as libwinspool.drv.so for Mono.
 * A printer is a folder under the spool root (env ELRARA_SPOOL, default "spool" in the working
 * directory) holding a "driver" file with its driver name and, for a printer on a file port, a
 * "port" file. Each document goes to a new file in the printer's folder, or into the port file
 * when the port is a file path. Opening a printer that has no folder fails. Errors are reported
 * through errno, which Mono hands on as the last Win32 error. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802
#define ERROR_INVALID_HANDLE 6

typedef struct {
    char dir[4096];
    char name[1024];
    FILE *doc;
} Printer;

typedef struct { char *pDocName, *pOutputFile, *pDatatype; } DOC_INFO_1A;

typedef struct {
    char *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    char *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2A;

static unsigned counter;

static void printer_dir(const char *name, char *out, size_t size)
{
    const char *root = getenv("ELRARA_SPOOL");
    snprintf(out, size, "%s/%s", root && *root ? root : "spool", name);
}

/* Reads a one-line file of the printer's folder ("driver" or "port") into out; "" if none. */
static void read_setting(const char *dir, const char *file, char *out, size_t size)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", dir, file);
    out[0] = 0;
    FILE *f = fopen(path, "r");
    if (!f) return;
    if (!fgets(out, (int)size, f)) out[0] = 0;
    out[strcspn(out, "\r\n")] = 0;
    fclose(f);
}

static void write_setting(const char *dir, const char *file, const char *value)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", dir, file);
    FILE *f = fopen(path, "w");
    if (!f) return;
    fprintf(f, "%s\n", value ? value : "");
    fclose(f);
}

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    (void)defaults;
    struct stat st;
    Printer *p = calloc(1, sizeof *p);
    /* The Local Port monitor's handle (",XcvMonitor Local Port") is always there. */
    if (name && name[0] == ',') {
        *handle = p;
        return 1;
    }
    if (!name || !*name) { free(p); errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    printer_dir(name, p->dir, sizeof p->dir);
    if (stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        *handle = NULL;
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    snprintf(p->name, sizeof p->name, "%s", name);
    *handle = p;
    return 1;
}

int ClosePrinter(void *handle)
{
    Printer *p = handle;
    if (!p) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (p->doc) fclose(p->doc);
    free(p);
    return 1;
}

int StartDocPrinterA(void *handle, uint32_t level, DOC_INFO_1A *info)
{
    (void)level; (void)info;
    Printer *p = handle;
    char port[4096], path[4200];
    struct timespec ts;
    if (!p || !p->dir[0]) { errno = ERROR_INVALID_HANDLE; return 0; }
    read_setting(p->dir, "port", port, sizeof port);
    if (strchr(port, '/')) {
        snprintf(path, sizeof path, "%s", port);
    } else {
        clock_gettime(CLOCK_REALTIME, &ts);
        snprintf(path, sizeof path, "%s/%lld%09ld-%d-%u.prn", p->dir, (long long)ts.tv_sec, ts.tv_nsec,
                 (int)getpid(), __sync_add_and_fetch(&counter, 1));
    }
    p->doc = fopen(path, "wb");
    if (!p->doc) return 0;
    return 1;
}

int StartPagePrinter(void *handle) { return handle != NULL; }
int EndPagePrinter(void *handle) { return handle != NULL; }

int WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written)
{
    Printer *p = handle;
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    *written = (uint32_t)fwrite(bytes, 1, count, p->doc);
    return *written == count;
}

int EndDocPrinter(void *handle)
{
    Printer *p = handle;
    if (!p || !p->doc) { errno = ERROR_INVALID_HANDLE; return 0; }
    int ok = fclose(p->doc) == 0;
    p->doc = NULL;
    return ok;
}

/* Level 2 only: the name, port and driver, strings placed after the structure in the buffer. */
int GetPrinterA(void *handle, uint32_t level, unsigned char *buffer, uint32_t size, uint32_t *needed)
{
    Printer *p = handle;
    char driver[1024], port[4096];
    if (!p || !p->dir[0] || level != 2) { errno = ERROR_INVALID_HANDLE; return 0; }
    read_setting(p->dir, "driver", driver, sizeof driver);
    read_setting(p->dir, "port", port, sizeof port);
    size_t lengths[3] = { strlen(p->name) + 1, strlen(port) + 1, strlen(driver) + 1 };
    *needed = (uint32_t)(sizeof(PRINTER_INFO_2A) + lengths[0] + lengths[1] + lengths[2]);
    if (!buffer || size < *needed) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    PRINTER_INFO_2A *info = (PRINTER_INFO_2A *)buffer;
    memset(info, 0, sizeof *info);
    char *text = (char *)(info + 1);
    info->pPrinterName = memcpy(text, p->name, lengths[0]);
    info->pPortName = memcpy(text += lengths[0], port, lengths[1]);
    info->pDriverName = memcpy(text + lengths[1], driver, lengths[2]);
    return 1;
}

void *AddPrinterA(const char *server, uint32_t level, PRINTER_INFO_2A *info)
{
    (void)server;
    char dir[4096];
    void *handle;
    if (level != 2 || !info || !info->pPrinterName) { errno = ERROR_INVALID_PRINTER_NAME; return NULL; }
    printer_dir(info->pPrinterName, dir, sizeof dir);
    if (mkdir(dir, 0755) != 0) {
        errno = errno == EEXIST ? ERROR_PRINTER_ALREADY_EXISTS : ERROR_INVALID_PRINTER_NAME;
        return NULL;
    }
    write_setting(dir, "driver", info->pDriverName);
    write_setting(dir, "port", info->pPortName);
    return OpenPrinterA(info->pPrinterName, &handle, NULL) ? handle : NULL;
}

/* The Local Port monitor: a port named by a file path needs nothing more than its name here. */
int XcvDataW(void *handle, const uint16_t *name, const void *input, uint32_t inputSize,
             void *output, uint32_t outputSize, uint32_t *outputNeeded, uint32_t *status)
{
    (void)name; (void)input; (void)inputSize; (void)output; (void)outputSize;
    if (!handle) { errno = ERROR_INVALID_HANDLE; return 0; }
    *outputNeeded = 0;
    *status = 0;
    return 1;
}
