/* Stand-in for shell32.dll under Mono on Linux (see README): SHGetKnownFolderPath gives the
   Downloads folder, $HOME/Downloads, created if missing, as a malloc'd UTF-16 string. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int SHGetKnownFolderPath(const void *rfid, unsigned int flags, void *token, uint16_t **path)
{
    char folder[4096];
    const char *home = getenv("HOME");
    snprintf(folder, sizeof folder, "%s/Downloads", home ? home : "");
    mkdir(folder, 0755);
    size_t length = strlen(folder);
    *path = malloc((length + 1) * sizeof(uint16_t));
    if (*path == NULL)
        return 0x8007000E; /* E_OUTOFMEMORY */
    for (size_t i = 0; i <= length; i++)
        (*path)[i] = (unsigned char)folder[i];
    return 0;
}
