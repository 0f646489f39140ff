/* Stand-in for kernel32.dll's GetWindowsDirectory, which Mono cannot find on Linux. It answers
 * the windir environment variable, as Windows sets it, and 0 when it is unset. Mono sends every
 * kernel32.dll import to its own process, so this library is loaded with LD_PRELOAD. */
#include <stdlib.h>
#include <string.h>

unsigned int GetWindowsDirectory(char *buffer, unsigned int size)
{
    const char *windir = getenv("windir");
    size_t length;

    if (windir == NULL)
        return 0;
    length = strlen(windir);
    /* Too small a buffer: the size needed, with the closing null, as Windows answers. */
    if (length + 1 > size)
        return (unsigned int)(length + 1);
    memcpy(buffer, windir, length + 1);
    return (unsigned int)length;
}
