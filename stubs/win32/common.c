/* Stand-in for kernel32's handle table and GetLastError, plus the string and path conversions the
 * stand-in files share (UTF-16 arguments of the W entry points, Windows long paths). */
#include "w32standin.h"
#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static struct w32_handle *table;
static __thread DWORD last_error;

void w32_handle_add(struct w32_handle *h, int kind, const void *key)
{
	h->kind = kind;
	h->key = key;
	pthread_mutex_lock(&table_lock);
	h->next = table;
	table = h;
	pthread_mutex_unlock(&table_lock);
}

struct w32_handle *w32_handle_find(const void *key, int kinds, int remove)
{
	struct w32_handle **p, *h = NULL;
	pthread_mutex_lock(&table_lock);
	for (p = &table; *p; p = &(*p)->next) {
		if ((*p)->key == key && ((*p)->kind & kinds)) {
			h = *p;
			if (remove)
				*p = h->next;
			break;
		}
	}
	pthread_mutex_unlock(&table_lock);
	if (!h)
		w32_set_error(ERROR_INVALID_HANDLE);
	return h;
}

/* Also in errno, which the runtime saves for Marshal.GetLastWin32Error after an import with SetLastError. */
void w32_set_error(DWORD err)
{
	last_error = err;
	errno = (int)err;
}

DWORD w32_error_from_errno(int e)
{
	switch (e) {
	case ENOENT: return ERROR_FILE_NOT_FOUND;
	case ENOTDIR: return ERROR_PATH_NOT_FOUND;
	case EACCES: case EPERM: case EROFS: case EISDIR: return ERROR_ACCESS_DENIED;
	case EEXIST: return ERROR_ALREADY_EXISTS;
	case ENOSPC: return ERROR_DISK_FULL;
	case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
	case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
	case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
	case EINVAL: return ERROR_INVALID_PARAMETER;
	default: return ERROR_GEN_FAILURE;
	}
}

WINAPI DWORD GetLastError(void)
{
	return last_error;
}

char *w32_utf8(const WCHAR *w)
{
	size_t n = 0, i;
	char *s, *o;
	while (w[n])
		n++;
	s = o = malloc(n * 3 + 1);
	for (i = 0; i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		if (c < 0x80) {
			*o++ = (char)c;
		} else if (c < 0x800) {
			*o++ = (char)(0xC0 | c >> 6);
			*o++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*o++ = (char)(0xE0 | c >> 12);
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		} else {
			*o++ = (char)(0xF0 | c >> 18);
			*o++ = (char)(0x80 | (c >> 12 & 0x3F));
			*o++ = (char)(0x80 | (c >> 6 & 0x3F));
			*o++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*o = 0;
	return s;
}

/* Writes s as UTF-16 into out (n WCHARs with the terminator), cut at n - 1. */
void w32_utf16(const char *s, WCHAR *out, size_t n)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t o = 0;
	while (*p && o + 1 < n) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more)
			c &= 0x3F >> more;
		for (; more && (*p & 0xC0) == 0x80; more--)
			c = c << 6 | (*p++ & 0x3F);
		if (c >= 0x10000) {
			if (o + 2 >= n)
				break;
			out[o++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
			c = 0xDC00 + ((c - 0x10000) & 0x3FF);
		}
		out[o++] = (WCHAR)c;
	}
	if (n)
		out[o] = 0;
}

/* In place: drops a \\?\ prefix, turns '\' into '/', drops a drive spec "X:" before a '/' ("C:\x" -> "/x"). */
char *w32_posix_path(char *p)
{
	char *c;
	if (!strncmp(p, "\\\\?\\", 4))
		memmove(p, p + 4, strlen(p + 4) + 1);
	for (c = p; *c; c++)
		if (*c == '\\')
			*c = '/';
	if (p[0] && p[1] == ':' && (p[2] == '/' || !p[2])) {
		memmove(p, p + 2, strlen(p + 2) + 1);
		if (!*p)
			strcpy(p, "/");
	}
	return p;
}

char *w32_path_w(const WCHAR *w)
{
	return w32_posix_path(w32_utf8(w));
}
