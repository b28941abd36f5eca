/* Stand-in for Windows' shell32 SHGetPathFromIDList, which the shell extension calls on the folder
   that Explorer hands it (there is no shell32 here), built into libshell32.so beside the
   assemblies. The stand-in's ID list is one item holding the folder's path (its cb, then the
   path's bytes with their terminator) followed by a zero cb, as the Explorer stand-in makes it. */
#include <string.h>

#define MAX_PATH 260

int SHGetPathFromIDList(const unsigned char *pidl, char *path)
{
	unsigned short cb;
	size_t length;
	if (pidl == NULL) return 0;
	memcpy(&cb, pidl, sizeof(cb));
	if (cb <= sizeof(cb)) return 0;
	length = strnlen((const char *) pidl + sizeof(cb), cb - sizeof(cb));
	if (length == 0) return 0;
	if (length > MAX_PATH - 1) length = MAX_PATH - 1;
	memcpy(path, pidl + sizeof(cb), length);
	path[length] = '\0';
	return 1;
}
