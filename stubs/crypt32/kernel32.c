/* Stand-in de kernel32.dll de Windows sous Linux, construit en libkernel32.dll.so : LocalFree, qui libere les
   tampons que rend le stand-in de DPAPI (crypt32.c). */
#include <stdlib.h>

void *LocalFree(void *p)
{
    free(p);
    return NULL;
}
