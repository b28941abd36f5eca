/* Stand-in for Windows' ole32 ReleaseStgMedium, which the shell extension calls once it has read
   the selection from the data object's storage medium (there is no ole32 here), built into
   libole32.so beside the assemblies. A global memory medium that no object owns
   (pUnkForRelease is null) is freed: Marshal.AllocHGlobal allocates it with malloc here. */
#include <stdlib.h>

#define TYMED_HGLOBAL 1

typedef struct {
	unsigned int tymed;
	void *unionmember;
	void *pUnkForRelease;
} STGMEDIUM;

void ReleaseStgMedium(STGMEDIUM *medium)
{
	if (medium->tymed == TYMED_HGLOBAL && medium->pUnkForRelease == NULL) free(medium->unionmember);
	medium->tymed = 0;
	medium->unionmember = NULL;
}
