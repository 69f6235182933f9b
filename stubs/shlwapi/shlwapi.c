/* Stand-in for shlwapi.dll's PathCompactPathEx (Windows shell light-weight API), which Mono on Linux
   does not have; MRUManager P/Invokes it. Built by gcc into libshlwapi.so beside the exe. Mono passes
   CharSet.Auto strings as UTF-8, so lengths count UTF-8 characters, not bytes.
   The result fits in cchMax characters with its terminator: the start of the path, "...", and the
   file name after the last separator; a file name too long for that is cut and ends in "...". */
#include <string.h>

static int chars(const char *s, int bytes)
{
	int n = 0;
	for (int i = 0; i < bytes; i++)
		if ((s[i] & 0xC0) != 0x80)
			n++;
	return n;
}

/* byte offset of the n-th character of s */
static int offset(const char *s, int n)
{
	int i = 0;
	for (; s[i] && n > 0; n--)
		for (i++; (s[i] & 0xC0) == 0x80; i++)
			;
	return i;
}

int PathCompactPathEx(char *out, const char *path, unsigned int cchMax, unsigned int flags)
{
	(void)flags;
	if (out == NULL || path == NULL || cchMax == 0)
		return 0;
	int len = strlen(path), max = (int)cchMax - 1;
	const char *file = path + len;
	if (chars(path, len) <= max) {
		strcpy(out, path);
		return 1;
	}
	while (file > path && file[-1] != '/' && file[-1] != '\\')
		file--;
	if (file > path)
		file--; /* keep the separator with the file name */
	int fileChars = chars(file, path + len - file);
	if (fileChars + 3 <= max) {
		int head = offset(path, max - 3 - fileChars);
		memcpy(out, path, head);
		strcpy(out + head, "...");
		strcpy(out + head + 3, file);
	} else if (max >= 3) {
		int head = offset(file, max - 3);
		memcpy(out, file, head);
		strcpy(out + head, "...");
	} else {
		memset(out, '.', max);
		out[max] = 0;
	}
	return 1;
}
