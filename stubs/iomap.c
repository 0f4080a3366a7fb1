/* Stand-in for Mono's MONO_IOMAP path mapping, which Debian's Mono 6.8 no longer does. Preloaded
   into mono (LD_PRELOAD), it reads each backslash in a path as a folder separator, as Windows
   does, so the program's paths such as FilesAdif\Adif_Errors name folders. It maps only the C
   library calls that Mono's file classes make for CheckDB's jobs. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *map(const char *path, char *buf)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= PATH_MAX)
        return path;
    for (char *p = strcpy(buf, path); *p; p++)
        if (*p == '\\')
            *p = '/';
    return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = dlsym(RTLD_NEXT, #name); char buf[PATH_MAX]

int stat(const char *path, struct stat *st) { REAL(stat); return real(map(path, buf), st); }
int lstat(const char *path, struct stat *st) { REAL(lstat); return real(map(path, buf), st); }
int unlink(const char *path) { REAL(unlink); return real(map(path, buf)); }
DIR *opendir(const char *path) { REAL(opendir); return real(map(path, buf)); }

int open(const char *path, int flags, ...)
{
    REAL(open);
    va_list args;
    va_start(args, flags);
    mode_t mode = (flags & O_CREAT) ? va_arg(args, mode_t) : 0;
    va_end(args);
    return real(map(path, buf), flags, mode);
}
