/* Stand-in for kernel32's LocalAlloc and LocalFree. Blocks are always fixed and zero-filled. */
#include "w32standin.h"
#include <sys/mman.h>

WINAPI void *LocalAlloc(DWORD uFlags, DWORD uBytes)
{
	size_t *p = mmap(NULL, uBytes + 16, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
	if (p == MAP_FAILED) {
		w32_set_error(ERROR_NOT_ENOUGH_MEMORY);
		return NULL;
	}
	*p = uBytes + 16;
	return (char *)p + 16;
}

WINAPI void *LocalFree(void *hMem)
{
	if (hMem) {
		size_t *p = (size_t *)((char *)hMem - 16);
		munmap(p, *p);
	}
	return NULL;
}
