/* Stand-in for kernel32's shared memory: CreateFileMapping (backed by the paging file only, the form the
 * code uses), OpenFileMapping, MapViewOfFile (a read/write view from the start, the form the code uses)
 * and UnmapViewOfFile, over the named POSIX shared memory objects of kernel32_sync.c. A new section is
 * zero-filled. */
#include "w32standin.h"
#include <stdlib.h>
#include <sys/mman.h>

struct w32_view {
	struct w32_handle h;
	size_t len;
};

WINAPI HANDLE CreateFileMapping(HANDLE hFile, void *sa, DWORD flProtect, DWORD dwMaximumSizeHigh,
	DWORD dwMaximumSizeLow, const char *lpName)
{
	if (hFile != INVALID_HANDLE_VALUE) {	/* no file handle is one of this library's */
		w32_set_error(ERROR_INVALID_HANDLE);
		return NULL;
	}
	return w32_object_open(W32_MAPPING, lpName, (size_t)dwMaximumSizeHigh << 32 | dwMaximumSizeLow, 1, NULL);
}

WINAPI HANDLE OpenFileMapping(DWORD dwDesiredAccess, BOOL bInheritHandle, const char *lpName)
{
	return w32_object_open(W32_MAPPING, lpName, 0, 0, NULL);
}

WINAPI void *MapViewOfFile(HANDLE h, DWORD dwDesiredAccess, DWORD dwFileOffsetHigh, DWORD dwFileOffsetLow,
	DWORD dwNumberOfBytesToMap)
{
	struct w32_object *o = (struct w32_object *)w32_handle_find(h, W32_MAPPING, 0);
	struct w32_view *v;
	void *p;
	if (!o)
		return NULL;
	p = mmap(NULL, dwNumberOfBytesToMap, PROT_READ | PROT_WRITE, MAP_SHARED, o->fd, 0);
	if (p == MAP_FAILED) {
		w32_set_error(ERROR_ACCESS_DENIED);
		return NULL;
	}
	v = malloc(sizeof *v);
	v->len = dwNumberOfBytesToMap;
	w32_handle_add(&v->h, W32_VIEW, p);
	return p;
}

WINAPI BOOL UnmapViewOfFile(const void *lpBaseAddress)
{
	struct w32_view *v = (struct w32_view *)w32_handle_find(lpBaseAddress, W32_VIEW, 1);
	if (!v)
		return FALSE;
	munmap((void *)lpBaseAddress, v->len);
	free(v);
	return TRUE;
}
