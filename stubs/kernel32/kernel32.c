/*
 * Stand-in for Windows' kernel32.dll, for running the programs with Mono on Linux.
 *
 * It stands in for the few Windows API calls the program makes through [DllImport("kernel32")]
 * and [DllImport("kernel32.dll")]: TesseractOcr checks and loads its libraries with LoadLibrary,
 * the TWAIN code loads TWAINDSM.dll with LoadLibrary/GetProcAddress (FreeLibrary when it lacks
 * DSM_Entry) and exchanges memory blocks with the Data Source Manager through
 * GlobalAlloc/GlobalLock/GlobalUnlock/GlobalFree/GlobalSize.
 * The build (stubs/Makefile) compiles it with the machine's compiler into libkernel32.so (soname
 * libkernel32.so) next to each program, together with VelmeRio.Core.dll.config, whose <dllmap>
 * sends both "kernel32" and "kernel32.dll" imports of VelmeRio.Core.dll to it. Other native
 * stand-ins that need these functions (the TWAIN DSM) link to it: -L<out> -lkernel32
 * -Wl,-rpath,'$ORIGIN'.
 *
 * LoadLibrary, LoadLibraryW (UTF-16 path, as Mono marshals CharSet.Unicode strings on Linux) and
 * LoadLibraryA (8-bit path): dlopen the file. The Visual C++ runtime names msvcp140.dll and
 * vcruntime140.dll load the system's C++ runtime (libstdc++.so.6) instead. A failure returns NULL
 * and leaves a Windows error code in errno, which is what Mono's Marshal.GetLastWin32Error reads
 * after a SetLastError=true call: 126 (ERROR_MOD_NOT_FOUND) when the file does not exist, 193
 * (ERROR_BAD_EXE_FORMAT) when it exists but cannot be loaded.
 * GetProcAddress: dlsym on the handle LoadLibrary returned; NULL when the name is not exported.
 * FreeLibrary: dlclose that handle; nonzero on success.
 *
 * Global memory handles: an HGLOBAL here is simply the address of the block's data, whatever the
 * flags (GMEM_FIXED or GMEM_MOVEABLE; blocks never move). Each block is one heap allocation with a
 * small header in front of the data holding its size and lock count.
 *   GlobalAlloc(flags, bytes)  new block of `bytes` bytes (zeroed when GMEM_ZEROINIT 0x40 is set);
 *                              NULL when out of memory.
 *   GlobalLock(h)              returns h (the data address) and counts the lock; NULL for NULL.
 *   GlobalUnlock(h)            drops one lock; returns nonzero while the block is still locked.
 *   GlobalFree(h)              frees the block (locked or not); returns NULL on success, h when h is
 *                              not a block made by GlobalAlloc.
 *   GlobalSize(h)              the size asked for at GlobalAlloc; 0 for a handle that is not a block.
 * So a block allocated in one library (e.g. the TWAIN DSM stand-in) and freed by the program with
 * GlobalFree, or the other way round, works as long as both use these functions.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_BAD_EXE_FORMAT 193
#define GMEM_ZEROINIT 0x40
#define BLOCK_MAGIC 0x6b33324du

/* 16 bytes, so the data after it keeps malloc's alignment. */
struct block { uint32_t magic; uint32_t locks; uint64_t size; };

static const char *vc_runtime[][2] = {
    { "msvcp140.dll", "libstdc++.so.6" },
    { "vcruntime140.dll", "libstdc++.so.6" },
};

static void *load(const char *path)
{
    const char *base = strrchr(path, '/');
    base = base ? base + 1 : path;
    for (size_t i = 0; i < sizeof vc_runtime / sizeof vc_runtime[0]; i++)
        if (strcasecmp(base, vc_runtime[i][0]) == 0) { path = vc_runtime[i][1]; break; }
    void *h = dlopen(path, RTLD_NOW | RTLD_GLOBAL);
    if (!h) errno = strchr(path, '/') && access(path, F_OK) == 0 ? ERROR_BAD_EXE_FORMAT : ERROR_MOD_NOT_FOUND;
    return h;
}

void *LoadLibraryA(const char *path)
{
    if (!path) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    return load(path);
}

/* UTF-16 (with surrogate pairs) to UTF-8, then load. */
void *LoadLibraryW(const uint16_t *path)
{
    if (!path) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    size_t n = 0;
    while (path[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    for (size_t i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && path[i + 1] >= 0xDC00 && path[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    void *h = load(s);
    int e = errno;
    free(s);
    errno = e;
    return h;
}

/* Mono looks up the plain name first for CharSet.Unicode imports. */
void *LoadLibrary(const uint16_t *path) { return LoadLibraryW(path); }

void *GetProcAddress(void *module, const char *name)
{
    if (!module || !name) return NULL;
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

static struct block *block_of(void *h)
{
    if (!h) return NULL;
    struct block *b = (struct block *)h - 1;
    return b->magic == BLOCK_MAGIC ? b : NULL;
}

void *GlobalAlloc(unsigned int flags, size_t bytes)
{
    struct block *b = (flags & GMEM_ZEROINIT) ? calloc(1, sizeof *b + bytes) : malloc(sizeof *b + bytes);
    if (!b) return NULL;
    b->magic = BLOCK_MAGIC;
    b->locks = 0;
    b->size = bytes;
    return b + 1;
}

void *GlobalLock(void *h)
{
    struct block *b = block_of(h);
    if (!b) return NULL;
    b->locks++;
    return h;
}

int GlobalUnlock(void *h)
{
    struct block *b = block_of(h);
    if (!b) return 0;
    if (b->locks) b->locks--;
    return b->locks != 0;
}

void *GlobalFree(void *h)
{
    struct block *b = block_of(h);
    if (!b) return h;
    b->magic = 0;
    free(b);
    return NULL;
}

size_t GlobalSize(void *h)
{
    struct block *b = block_of(h);
    return b ? (size_t)b->size : 0;
}
