/*
 * Stand-in for WinINet (Windows, Internet Explorer), built as bin/libwininet.so, which Mono loads
 * for both "wininet" (ExplorerCacheAccess) and "wininet.dll" (InetUtils). Only the called
 * functions:
 * - FindFirstUrlCacheEntryA / FindNextUrlCacheEntryA enumerate the IE cache. The cache is the
 *   folder named by the environment variable IE_CACHE: its index.txt holds one entry a line,
 *   "URL<TAB>file", the file relative to the folder or absolute. Unset or missing: an empty cache.
 *   Each entry gives its URL, its local file, LastSyncTime (the file's modification time) and
 *   LastAccessTime (its access time).
 *   A call with no or too small a buffer reports the size it needs (ERROR_INSUFFICIENT_BUFFER);
 *   the end gives ERROR_NO_MORE_ITEMS. The error goes through errno, which Mono reads as the last
 *   error.
 * - FindCloseUrlCache ends an enumeration.
 * - InternetGetConnectedState: connected through a LAN.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define NORMAL_CACHE_ENTRY 1
#define INTERNET_CONNECTION_LAN 2

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwStructSize;
    char *lpszSourceUrlName;
    char *lpszLocalFileName;
    uint32_t CacheEntryType, dwUseCount, dwHitRate, dwSizeLow, dwSizeHigh;
    FILETIME LastModifiedTime, ExpireTime, LastAccessTime, LastSyncTime;
    char *lpHeaderInfo;
    uint32_t dwHeaderInfoSize;
    char *lpszFileExtension;
    uint32_t dwReserved; /* a union with dwExemptDelta */
} INTERNET_CACHE_ENTRY_INFOA;

typedef struct {
    char **urls, **files;
    int count, next;
} CacheEnum;

static CacheEnum *readIndex(void)
{
    CacheEnum *e = calloc(1, sizeof(CacheEnum));
    const char *dir = getenv("IE_CACHE");
    if (dir == NULL) return e;
    char *name = malloc(strlen(dir) + 11);
    sprintf(name, "%s/index.txt", dir);
    FILE *f = fopen(name, "r");
    free(name);
    if (f == NULL) return e;
    char *line = NULL;
    size_t size = 0;
    while (getline(&line, &size, f) >= 0) {
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t');
        if (tab == NULL) continue;
        *tab++ = 0;
        char *file = malloc(strlen(dir) + strlen(tab) + 2);
        if (tab[0] == '/') strcpy(file, tab);
        else sprintf(file, "%s/%s", dir, tab);
        e->urls = realloc(e->urls, (e->count + 1) * sizeof(char *));
        e->files = realloc(e->files, (e->count + 1) * sizeof(char *));
        e->urls[e->count] = strdup(line);
        e->files[e->count++] = file;
    }
    free(line);
    fclose(f);
    return e;
}

static void freeEnum(CacheEnum *e)
{
    for (int i = 0; i < e->count; i++) {
        free(e->urls[i]);
        free(e->files[i]);
    }
    free(e->urls);
    free(e->files);
    free(e);
}

/* Fills the buffer with the next entry, the strings after the record; on failure the error. */
static int nextEntry(CacheEnum *e, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *bufSize, int *error)
{
    if (e->next >= e->count) {
        *error = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    const char *url = e->urls[e->next], *file = e->files[e->next];
    size_t urlLen = strlen(url) + 1, fileLen = strlen(file) + 1;
    uint32_t need = (uint32_t)(sizeof(INTERNET_CACHE_ENTRY_INFOA) + urlLen + fileLen);
    if (info == NULL || *bufSize < need) {
        *bufSize = need;
        *error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(info, 0, sizeof(INTERNET_CACHE_ENTRY_INFOA));
    info->dwStructSize = sizeof(INTERNET_CACHE_ENTRY_INFOA);
    info->lpszSourceUrlName = (char *)(info + 1);
    info->lpszLocalFileName = info->lpszSourceUrlName + urlLen;
    memcpy(info->lpszSourceUrlName, url, urlLen);
    memcpy(info->lpszLocalFileName, file, fileLen);
    info->CacheEntryType = NORMAL_CACHE_ENTRY;
    struct stat st;
    if (stat(file, &st) == 0) {
        /* FILETIME: 100 ns ticks since 1601 */
        uint64_t ticks = ((uint64_t)st.st_mtim.tv_sec + 11644473600ULL) * 10000000ULL + st.st_mtim.tv_nsec / 100;
        info->LastSyncTime.dwLowDateTime = (uint32_t)ticks;
        info->LastSyncTime.dwHighDateTime = (uint32_t)(ticks >> 32);
        ticks = ((uint64_t)st.st_atim.tv_sec + 11644473600ULL) * 10000000ULL + st.st_atim.tv_nsec / 100;
        info->LastAccessTime.dwLowDateTime = (uint32_t)ticks;
        info->LastAccessTime.dwHighDateTime = (uint32_t)(ticks >> 32);
        info->dwSizeLow = (uint32_t)st.st_size;
        info->dwSizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    }
    e->next++;
    return 1;
}

void *FindFirstUrlCacheEntryA(const char *pattern, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *bufSize)
{
    int error = 0;
    CacheEnum *e = readIndex();
    if (!nextEntry(e, info, bufSize, &error)) {
        freeEnum(e);
        errno = error;
        return NULL;
    }
    return e;
}

int FindNextUrlCacheEntryA(CacheEnum *e, INTERNET_CACHE_ENTRY_INFOA *info, uint32_t *bufSize)
{
    int error = 0;
    if (!nextEntry(e, info, bufSize, &error)) {
        errno = error;
        return 0;
    }
    return 1;
}

int FindCloseUrlCache(CacheEnum *e)
{
    freeEnum(e);
    return 1;
}

int InternetGetConnectedState(uint32_t *flags, uint32_t reserved)
{
    *flags = INTERNET_CONNECTION_LAN;
    return 1;
}
