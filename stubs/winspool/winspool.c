/* Stand-in for the Windows print spooler (winspool.drv), built off Windows as libwinspool.drv.so beside
 * elsabex-print.exe: the nine functions that its Winspool class imports. A printer is a folder in the
 * folder named by WINSPOOL_DIR (no variable: no printers); the first line of its optional UTF-8 file
 * `comment` is its description, and each RAW job becomes a new file job-N in it. Strings are UTF-16;
 * a failure returns FALSE with the Win32 error code in errno, where Mono's GetLastWin32Error reads it. */
#include <dirent.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_PRINTER_NAME 1801
#define PRINTER_ATTRIBUTE_LOCAL 0x40

typedef uint16_t WCHAR;
typedef struct { WCHAR *pPrinterName, *pServerName; uint32_t Attributes; } PRINTER_INFO_4;
typedef struct { WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment; void *pointers[7]; uint32_t numbers[8]; } PRINTER_INFO_2;
typedef struct { char *dir; FILE *job; } PRINTER;

/* len bytes of text from one encoding to another; the result ends in a zero WCHAR. */
static char *convert(const char *to, const char *from, const char *in, size_t len, size_t *outlen)
{
    size_t left = 2 * len;
    char *out = calloc(1, left + 2), *p = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, (char **)&in, &len, &p, &left);
    iconv_close(cd);
    *outlen = p - out;
    return out;
}

static char *join(const char *dir, const char *name)
{
    char *path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    return path;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

int OpenPrinter(const WCHAR *name, PRINTER **handle, void *defaults)
{
    const char *root = getenv("WINSPOOL_DIR");
    size_t n = 0, len;
    while (name[n]) n++;
    char *utf8 = convert("UTF-8", "UTF-16LE", (const char *)name, 2 * n, &len);
    char *dir = root ? join(root, utf8) : NULL;
    free(utf8);
    if (!dir || !is_dir(dir))
    {
        free(dir);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    *handle = calloc(1, sizeof(PRINTER));
    (*handle)->dir = dir;
    return 1;
}

int ClosePrinter(PRINTER *printer)
{
    free(printer->dir);
    free(printer);
    return 1;
}

int StartDocPrinter(PRINTER *printer, int level, void *info)
{
    char path[4096];
    int n = 0;
    do snprintf(path, sizeof path, "%s/job-%d", printer->dir, ++n);
    while (!(printer->job = fopen(path, "wbx")) && errno == EEXIST);
    return printer->job ? n : 0;
}

int EndDocPrinter(PRINTER *printer)
{
    fclose(printer->job);
    printer->job = NULL;
    return 1;
}

int StartPagePrinter(PRINTER *printer) { return 1; }

int EndPagePrinter(PRINTER *printer) { return 1; }

int WritePrinter(PRINTER *printer, const void *buffer, int count, int *written)
{
    *written = fwrite(buffer, 1, count, printer->job);
    return *written == count;
}

int EnumPrinters(uint32_t flags, const WCHAR *name, uint32_t level, char *buffer, uint32_t size, uint32_t *needed, uint32_t *returned)
{
    const char *root = getenv("WINSPOOL_DIR");
    struct dirent **entries = NULL;
    int count = root ? scandir(root, &entries, NULL, alphasort) : 0, printers = 0;
    char **names = calloc(count > 0 ? count : 1, sizeof(char *));
    size_t lengths[count > 0 ? count : 1], total = 0;
    for (int i = 0; i < count; i++)
    {
        char *path = join(root, entries[i]->d_name);
        if (strcmp(entries[i]->d_name, ".") && strcmp(entries[i]->d_name, "..") && is_dir(path))
        {
            names[printers] = convert("UTF-16LE", "UTF-8", entries[i]->d_name, strlen(entries[i]->d_name), &lengths[printers]);
            total += sizeof(PRINTER_INFO_4) + lengths[printers++] + 2;
        }
        free(path);
        free(entries[i]);
    }
    free(entries);
    int ok = size >= total;
    *needed = total;
    *returned = ok ? printers : 0;
    char *text = buffer + printers * sizeof(PRINTER_INFO_4);
    for (int i = 0; i < printers; i++)
    {
        if (ok)
        {
            ((PRINTER_INFO_4 *)buffer)[i] = (PRINTER_INFO_4){ (WCHAR *)memcpy(text, names[i], lengths[i] + 2), NULL, PRINTER_ATTRIBUTE_LOCAL };
            text += lengths[i] + 2;
        }
        free(names[i]);
    }
    free(names);
    if (!ok) errno = ERROR_INSUFFICIENT_BUFFER;
    return ok;
}

int GetPrinter(PRINTER *printer, uint32_t level, char *buffer, uint32_t size, uint32_t *needed)
{
    char line[4096] = "", *path = join(printer->dir, "comment");
    FILE *file = fopen(path, "r");
    if (file && !fgets(line, sizeof line, file)) line[0] = 0;
    if (file) fclose(file);
    free(path);
    line[strcspn(line, "\r\n")] = 0;
    size_t len;
    char *comment = convert("UTF-16LE", "UTF-8", line, strlen(line), &len);
    *needed = sizeof(PRINTER_INFO_2) + len + 2;
    int ok = size >= *needed;
    if (ok) ((PRINTER_INFO_2 *)memset(buffer, 0, sizeof(PRINTER_INFO_2)))->pComment = memcpy(buffer + sizeof(PRINTER_INFO_2), comment, len + 2);
    free(comment);
    if (!ok) errno = ERROR_INSUFFICIENT_BUFFER;
    return ok;
}
