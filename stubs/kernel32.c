/*
 * Stand-in for kernel32.dll's LoadLibrary and FreeLibrary, which Mono does not have.
 * LoadLibrary only opens the file at the path (reading '\' as '/'): a handle when it opens,
 * else 0. FreeLibrary closes it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void *LoadLibrary(const char *path)
{
    char *unixPath = strdup(path);
    for (char *c = unixPath; *c; ++c)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    FILE *file = fopen(unixPath, "rb");
    free(unixPath);
    return file;
}

void *FreeLibrary(void *handle)
{
    return (void *)(size_t)(handle != NULL && fclose((FILE *)handle) == 0);
}
