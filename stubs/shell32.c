/* Stand-in for shell32.dll's SHGetSpecialFolderPath, as CompleteInstall declares it.
   CSIDL_SYSTEM (0x29) gives the SystemRoot setting followed by \System32; any other folder,
   or no SystemRoot, gives false. Built as libshell32.so by stubs/sample-install. */
#include <stdio.h>
#include <stdlib.h>

int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
    const char *root = getenv("SystemRoot");
    if (folder != 0x29 || root == NULL)
        return 0;
    return snprintf(path, 260, "%s\\System32", root) < 260;
}
