/*
 * Stand-in for Windows' shell32.dll, built as libshell32.so for Mono off Windows.
 * Only SHGetSpecialFolderPath, which PathUtils.DataPath calls: it gives the value of the
 * ProgramData environment variable (Windows' own variable for the common application data
 * folder), or /var/lib when it is unset, whatever folder is asked for.
 */
#include <stdio.h>
#include <stdlib.h>

int SHGetSpecialFolderPath(void *hwndOwner, char *lpszPath, int nFolder, int fCreate)
{
    const char *folder = getenv("ProgramData");

    (void)hwndOwner;
    (void)nFolder;
    (void)fCreate;
    snprintf(lpszPath, 255, "%s", folder != NULL ? folder : "/var/lib");
    return 1;
}
