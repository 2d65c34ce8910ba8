/***********************************************************************
 * kernel32.c
 *
 * Stand-in for Windows' kernel32.dll, which cannot be had on other
 * systems: it exports only GetShortPathName, as MakefileGenerator.cs
 * declares it. .NET passes its LPTStr strings as UTF-16, so the strings
 * are 16-bit characters. There are no 8.3 short names here, so a path's
 * short form is the path itself.
 */
#include <stdint.h>

/* Copies path into shortPath and returns its length; when shortPath is
   too small, returns the size needed with the terminator. */
int GetShortPathName(const uint16_t *path, uint16_t *shortPath, int shortPathLength)
{
   int length = 0;
   int i;

   while(path[length] != 0)
   {
      length++;
   }
   if(length + 1 > shortPathLength)
   {
      return length + 1;
   }
   for(i = 0; i <= length; i++)
   {
      shortPath[i] = path[i];
   }
   return length;
}
