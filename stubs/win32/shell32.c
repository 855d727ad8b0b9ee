/* Stand-in for shell32's SHGetFileInfo (ANSI) and ShellExecute. Icons are blank GDI+ bitmaps from
 * libgdiplus (what Mono's Icon.FromHandle takes as an HICON); type names come from the extension
 * ("TXT File"); "open" hands the file to the desktop's opener, xdg-open. */
#include "w32standin.h"
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

#define SHGFI_SMALLICON 0x1u
#define SHGFI_USEFILEATTRIBUTES 0x10u
#define SHGFI_ICON 0x100u
#define SHGFI_DISPLAYNAME 0x200u
#define SHGFI_TYPENAME 0x400u
#define PixelFormat32bppARGB 0x26200A
#define SE_ERR_NOASSOC 31

typedef struct {
	void *hIcon;
	int iIcon;
	DWORD dwAttributes;
	char szDisplayName[260];
	char szTypeName[80];
} SHFILEINFOA;

/* libgdiplus is the one Mono's System.Drawing has loaded and started. */
void *w32_gdip(const char *name)
{
	static void *lib;
	if (!lib)
		lib = dlopen("libgdiplus.so.0", RTLD_LAZY);
	return lib ? dlsym(lib, name) : NULL;
}

WINAPI void *SHGetFileInfo(const char *pszPath, DWORD dwFileAttributes, SHFILEINFOA *psfi, unsigned cbFileInfo,
	unsigned uFlags)
{
	char *p = w32_posix_path(strdup(pszPath)), *name, *ext;
	struct stat st;
	int r = 0;
	if (!(uFlags & SHGFI_USEFILEATTRIBUTES) && stat(p, &st))
		goto done;
	name = strrchr(p, '/') ? strrchr(p, '/') + 1 : p;
	if (uFlags & SHGFI_ICON) {
		int (*create)(int, int, int, int, void *, void **) = w32_gdip("GdipCreateBitmapFromScan0");
		int size = uFlags & SHGFI_SMALLICON ? 16 : 32;
		if (!create || create(size, size, 0, PixelFormat32bppARGB, NULL, &psfi->hIcon))
			goto done;
		psfi->iIcon = 0;
	}
	if (uFlags & SHGFI_DISPLAYNAME)
		snprintf(psfi->szDisplayName, sizeof psfi->szDisplayName, "%s", name);
	if (uFlags & SHGFI_TYPENAME) {
		ext = strrchr(name, '.');
		if (ext && ext[1]) {
			snprintf(psfi->szTypeName, sizeof psfi->szTypeName, "%s File", ext + 1);
			for (ext = psfi->szTypeName; *ext && *ext != ' '; ext++)
				*ext = (char)toupper((unsigned char)*ext);
		} else
			strcpy(psfi->szTypeName, "File");
	}
	r = 1;
done:
	free(p);
	return (void *)(intptr_t)r;
}

/* Returns a value over 32 on success, as Windows does; the opener's own run is not waited for. */
WINAPI void *ShellExecute(void *hwnd, const char *lpOperation, const char *lpFile, const char *lpParameters,
	const char *lpDirectory, int nShowCmd)
{
	char *p = w32_posix_path(strdup(lpFile));
	struct stat st;
	int fds[2], err = 0;
	pid_t pid;
	if (stat(p, &st)) {
		free(p);
		return (void *)(intptr_t)ERROR_FILE_NOT_FOUND;
	}
	if (pipe2(fds, O_CLOEXEC) == 0) {
		if ((pid = fork()) == 0) {
			if (fork() == 0) {	/* detached from the caller, which need not reap it */
				execlp("xdg-open", "xdg-open", p, (char *)NULL);
				err = errno;
				write(fds[1], &err, sizeof err);
			}
			_exit(0);
		}
		close(fds[1]);
		if (pid > 0)
			waitpid(pid, NULL, 0);
		if (read(fds[0], &err, sizeof err) != (ssize_t)sizeof err)
			err = 0;
		close(fds[0]);
	}
	free(p);
	return (void *)(intptr_t)(err ? SE_ERR_NOASSOC : 42);
}
