/* Stand-in for the Windows API headers (windows.h types) used by the Win32 stand-in library:
 * Win32 types on the Linux x86_64 ABI, the handle table and the helpers the stand-in files share. */
#ifndef W32STANDIN_H
#define W32STANDIN_H

#define _GNU_SOURCE
#include <stddef.h>
#include <stdint.h>

#define WINAPI __attribute__((visibility("default")))

typedef uint32_t DWORD;
typedef int BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;	/* UTF-16, as on Windows */

#define TRUE 1
#define FALSE 0
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INFINITE 0xFFFFFFFFu
#define WAIT_OBJECT_0 0u
#define WAIT_ABANDONED_0 0x80u
#define WAIT_TIMEOUT 0x102u
#define WAIT_FAILED 0xFFFFFFFFu

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_NOT_OWNER 288

#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u

/* Every handle the library makes starts with this and is kept in one table, so unknown handles are refused. */
enum { W32_MUTEX = 1, W32_EVENT = 2, W32_MAPPING = 4, W32_VIEW = 8, W32_FIND = 16 };
struct w32_handle {
	struct w32_handle *next;
	int kind;
	const void *key;	/* the value handed to the caller */
};
void w32_handle_add(struct w32_handle *h, int kind, const void *key);
struct w32_handle *w32_handle_find(const void *key, int kinds, int remove);

/* Thread's last error (GetLastError). */
void w32_set_error(DWORD err);
DWORD w32_error_from_errno(int e);

/* Kernel object (mutex, event, file mapping): lives in a POSIX shared memory segment named after it. */
struct w32_object {
	struct w32_handle h;
	int fd;
	void *state;	/* mapped mutex/event state; NULL for a file mapping */
	size_t size;
	char shm[256];	/* shared memory name */
};
struct w32_object *w32_object_open(int kind, const char *name, size_t size, int create, void (*init)(void *state));
BOOL w32_object_close(struct w32_object *o);

/* UTF-16 <-> UTF-8 and Windows paths (\\?\ long form, backslashes, drive spec) -> POSIX paths. */
char *w32_utf8(const WCHAR *w);
void w32_utf16(const char *s, WCHAR *out, size_t n);
char *w32_posix_path(char *p);
char *w32_path_w(const WCHAR *w);

void *w32_gdip(const char *name);

#endif
