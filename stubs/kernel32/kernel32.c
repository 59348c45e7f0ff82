/* Stand-in for kernel32.dll's GetShortPathName, for running ZenreNex.exe under mono on Linux.
 * Linux keeps no 8.3 short names, so the path comes back as it came. Like the Windows call it
 * returns the length copied, or the size needed when the buffer is too small. */
#include <string.h>

int GetShortPathName(const char *longPath, char *shortPath, int bufSize)
{
   int len = (int)strlen(longPath);
   if (len >= bufSize)
      return len + 1;
   memcpy(shortPath, longPath, len + 1);
   return len;
}
