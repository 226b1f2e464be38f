/* Stand-in for the few Windows kernel32.dll entry points that 005, 008 and 012 call, for Mono on Linux.
   LoadLibraryEx(W) -> dlopen (backslashes turned to slashes), GetProcAddress -> dlsym, FreeLibrary -> dlclose,
   CreateFileW -> open through Mono's own file layer (so FileStream accepts the handle),
   GetFileInformationByHandle -> fstat. Mapped to kernel32.dll by each assembly's .dll.config. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c == '\\' ? '/' : (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

void *LoadLibraryExW(const uint16_t *path, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    char *p = utf16_to_utf8(path);
    void *module = dlopen(p, RTLD_NOW | RTLD_LOCAL);
    if (!module) errno = ENOENT;
    free(p);
    return module;
}

void *LoadLibraryEx(const uint16_t *path, void *reserved, uint32_t flags) { return LoadLibraryExW(path, reserved, flags); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }
int FreeLibrary(void *module) { return dlclose(module) == 0; }

/* The Mono embedding API, looked up in the running runtime. */
typedef void *(*fn1)(void);
typedef void *(*fn_class)(void *, const char *, const char *);
typedef void *(*fn_string)(void *, const uint16_t *, int32_t);
typedef void *(*fn_invoke)(void *, void *, void **, void **);
typedef void *(*fn_unbox)(void *);

static unsigned char reparse[4096];

void *CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    (void)security; (void)template_file;
    static void *open_method;
    fn_class class_from_name = (fn_class)dlsym(RTLD_DEFAULT, "mono_class_from_name");
    fn1 get_corlib = (fn1)dlsym(RTLD_DEFAULT, "mono_get_corlib"), domain_get = (fn1)dlsym(RTLD_DEFAULT, "mono_domain_get");
    fn_string string_new = (fn_string)dlsym(RTLD_DEFAULT, "mono_string_new_utf16");
    fn_invoke invoke = (fn_invoke)dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    fn_unbox unbox = (fn_unbox)dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!open_method) {
        /* MonoIO.Open(string path, FileMode, FileAccess, FileShare, FileOptions, out MonoIOError) */
        typedef void *(*fn_iter)(void *, void **);
        typedef const char *(*fn_name)(void *);
        typedef uint32_t (*fn_count)(void *);
        typedef int (*fn_type)(void *);
        fn_iter get_methods = (fn_iter)dlsym(RTLD_DEFAULT, "mono_class_get_methods"), get_params = (fn_iter)dlsym(RTLD_DEFAULT, "mono_signature_get_params");
        fn_name method_name = (fn_name)dlsym(RTLD_DEFAULT, "mono_method_get_name");
        fn_unbox signature = (fn_unbox)dlsym(RTLD_DEFAULT, "mono_method_signature");
        fn_count param_count = (fn_count)dlsym(RTLD_DEFAULT, "mono_signature_get_param_count");
        fn_type type_kind = (fn_type)dlsym(RTLD_DEFAULT, "mono_type_get_type");
        void *monoio = class_from_name(get_corlib(), "System.IO", "MonoIO"), *iter = NULL, *method;
        while ((method = get_methods(monoio, &iter))) {
            void *sig = signature(method), *param_iter = NULL;
            if (strcmp(method_name(method), "Open") || param_count(sig) != 6) continue;
            if (type_kind(get_params(sig, &param_iter)) == 0x0e /* MONO_TYPE_STRING */) { open_method = method; break; }
        }
    }
    size_t n = 0;
    while (path[n]) n++;
    char *p = utf16_to_utf8(path);
    struct stat st;
    int is_link = lstat(p, &st) == 0 && S_ISLNK(st.st_mode);
    free(p);
    /* FileMode from the Win32 creation disposition: CREATE_NEW 1, CREATE_ALWAYS 2, OPEN_EXISTING 3, OPEN_ALWAYS 4, TRUNCATE_EXISTING 5. */
    int32_t mode = creation == 1 ? 1 : creation == 2 ? 2 : creation == 4 ? 4 : creation == 5 ? 5 : 3;
    int32_t file_access = (access & 0xC0000000u) == 0xC0000000u ? 3 : (access & 0x40000000u) ? 2 : 1;
    int32_t file_share = (int32_t)(share & 7), options = (int32_t)(flags & 0x02000000u), error = 0;
    void *args[] = { string_new(domain_get(), path, (int32_t)n), &mode, &file_access, &file_share, &options, &error };
    void *exc = NULL;
    void *boxed = invoke(open_method, NULL, args, &exc);
    intptr_t handle = exc || !boxed ? -1 : *(intptr_t *)unbox(boxed);
    if (handle == -1) { errno = error ? error : ENOENT; return (void *)-1; }
    if (handle >= 0 && handle < (intptr_t)sizeof reparse) reparse[handle] = (unsigned char)is_link;
    return (void *)handle;
}

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t attributes;
    FILETIME creation, access, write;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} BY_HANDLE_FILE_INFORMATION;

static FILETIME filetime(struct timespec t)
{
    uint64_t v = ((uint64_t)t.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)t.tv_nsec / 100;
    FILETIME f = { (uint32_t)v, (uint32_t)(v >> 32) };
    return f;
}

int GetFileInformationByHandle(void *handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    intptr_t fd = (intptr_t)handle;
    if (fstat((int)fd, &st) != 0) return 0;
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    if (fd >= 0 && fd < (intptr_t)sizeof reparse && reparse[fd]) info->attributes |= 0x400;
    info->creation = filetime(st.st_ctim);
    info->access = filetime(st.st_atim);
    info->write = filetime(st.st_mtim);
    info->volume = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_low = (uint32_t)st.st_ino;
    return 1;
}
