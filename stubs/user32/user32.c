/* Stand-in for Windows' user32 RegisterClipboardFormat, which the shell extension calls (there is
   no user32 here): the same name gives the same id, new names get ids from 0xC000 on. Built into
   libuser32.so beside the assemblies. */
#include <stdlib.h>
#include <string.h>

static char *names[0x3FFF];
static unsigned int count = 0;

unsigned int RegisterClipboardFormat(const char *name)
{
	unsigned int i;
	for (i = 0; i < count; i++) {
		if (strcmp(names[i], name) == 0) return 0xC000 + i;
	}
	if (count == sizeof(names) / sizeof(names[0])) return 0;
	names[count] = strdup(name);
	return 0xC000 + count++;
}
