/* Stand-in for kernel32's GetShortPathName, built as libkernel32.so beside IntegratorHelper.exe: this file
   system has no 8.3 names, so the short path of an existing file is its long path; failure (0) otherwise. */
#include <string.h>
#include <unistd.h>

unsigned GetShortPathName(const char *lpszLongPath, char *lpszShortPath, unsigned cchBuffer)
{
    unsigned length = strlen(lpszLongPath);
    if (access(lpszLongPath, F_OK) != 0)
    {
        return 0;
    }
    if (lpszShortPath == NULL || cchBuffer <= length)
    {
        return length + 1;
    }
    strcpy(lpszShortPath, lpszLongPath);
    return length;
}
