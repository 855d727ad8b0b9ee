/* Stand-in for kernel32's Unicode file-system calls: GetVolumeInformationW, GetDiskFreeSpaceExW,
 * FindFirstFileW, FindNextFileW, FindClose, CopyFileW, CreateDirectoryW and GetFileAttributesW, over
 * POSIX. Paths may come in the \\?\ long form with backslashes. This machine plays a Windows one: its
 * volumes report the file system "NTFS". */
#include "w32standin.h"
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef struct {
	DWORD dwFileAttributes;
	DWORD ftCreationTime[2], ftLastAccessTime[2], ftLastWriteTime[2];
	DWORD nFileSizeHigh, nFileSizeLow;
	DWORD dwReserved0, dwReserved1;
	WCHAR cFileName[260];
	WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;

struct w32_find {
	struct w32_handle h;
	DIR *dir;
	char *path;	/* folder, then '/' and the pattern */
	char *pattern;
};

static BOOL fail(int e)
{
	w32_set_error(w32_error_from_errno(e));
	return FALSE;
}

static DWORD attributes(const struct stat *st)
{
	return S_ISDIR(st->st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
}

WINAPI BOOL GetVolumeInformationW(const WCHAR *lpRootPathName, WCHAR *lpVolumeNameBuffer, DWORD nVolumeNameSize,
	DWORD *lpVolumeSerialNumber, DWORD *lpMaximumComponentLength, DWORD *lpFileSystemFlags,
	WCHAR *lpFileSystemNameBuffer, DWORD nFileSystemNameSize)
{
	char *p = w32_path_w(lpRootPathName);
	struct statvfs sv;
	int r = statvfs(p, &sv), e = errno;
	free(p);
	if (r)
		return fail(e);
	w32_utf16("", lpVolumeNameBuffer, nVolumeNameSize);
	*lpVolumeSerialNumber = (DWORD)sv.f_fsid;
	*lpMaximumComponentLength = (DWORD)sv.f_namemax;
	*lpFileSystemFlags = 0x7;	/* case sensitive search, case preserved, Unicode names */
	w32_utf16("NTFS", lpFileSystemNameBuffer, nFileSystemNameSize);
	return TRUE;
}

WINAPI BOOL GetDiskFreeSpaceExW(const WCHAR *lpDirectoryName, uint64_t *lpFreeBytesAvailableToCaller,
	uint64_t *lpTotalNumberOfBytes, uint64_t *lpTotalNumberOfFreeBytes)
{
	char *p = w32_path_w(lpDirectoryName);
	struct statvfs sv;
	int r = statvfs(p, &sv), e = errno;
	free(p);
	if (r)
		return fail(e);
	*lpFreeBytesAvailableToCaller = (uint64_t)sv.f_bavail * sv.f_frsize;
	*lpTotalNumberOfBytes = (uint64_t)sv.f_blocks * sv.f_frsize;
	*lpTotalNumberOfFreeBytes = (uint64_t)sv.f_bfree * sv.f_frsize;
	return TRUE;
}

WINAPI DWORD GetFileAttributesW(const WCHAR *lpFileName)
{
	char *p = w32_path_w(lpFileName);
	struct stat st;
	int r = stat(p, &st), e = errno;
	free(p);
	if (r) {
		fail(e);
		return 0xFFFFFFFFu;
	}
	return attributes(&st);
}

WINAPI BOOL CreateDirectoryW(const WCHAR *lpPathName, void *lpSecurityAttributes)
{
	char *p = w32_path_w(lpPathName);
	int r = mkdir(p, 0777), e = errno;
	free(p);
	return r ? fail(e) : TRUE;
}

WINAPI BOOL CopyFileW(const WCHAR *lpExistingFileName, const WCHAR *lpNewFileName, BOOL bFailIfExists)
{
	char *s = w32_path_w(lpExistingFileName), *d = w32_path_w(lpNewFileName), buf[65536];
	int in = open(s, O_RDONLY), out = -1, e = 0;
	struct stat st;
	ssize_t n = 0;
	if (in < 0 || fstat(in, &st))
		e = errno;
	else if ((out = open(d, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777)) < 0)
		e = errno;
	else {
		while ((n = read(in, buf, sizeof buf)) > 0)
			if (write(out, buf, (size_t)n) != n)
				break;
		if (n)
			e = errno;
		else {
			struct timespec t[2] = { st.st_atim, st.st_mtim };
			futimens(out, t);
		}
		if (close(out) && !e)
			e = errno;
	}
	if (in >= 0)
		close(in);
	if (e && out >= 0)
		unlink(d);
	free(s);
	free(d);
	return e ? fail(e) : TRUE;
}

/* Windows patterns match case-insensitively. */
static BOOL find_next(struct w32_find *f, WIN32_FIND_DATAW *fd)
{
	struct dirent *de;
	struct stat st;
	size_t dl = strlen(f->path);
	while ((de = readdir(f->dir))) {
		if (fnmatch(f->pattern, de->d_name, FNM_CASEFOLD))
			continue;
		char *full = malloc(dl + strlen(de->d_name) + 2);
		strcpy(full, f->path);
		strcat(strcat(full, "/"), de->d_name);
		int r = stat(full, &st) && lstat(full, &st);
		free(full);
		if (r)
			continue;
		memset(fd, 0, sizeof *fd);
		fd->dwFileAttributes = attributes(&st);
		if (!S_ISDIR(st.st_mode)) {
			fd->nFileSizeHigh = (DWORD)((uint64_t)st.st_size >> 32);
			fd->nFileSizeLow = (DWORD)st.st_size;
		}
		w32_utf16(de->d_name, fd->cFileName, 260);
		return TRUE;
	}
	w32_set_error(ERROR_NO_MORE_FILES);
	return FALSE;
}

static BOOL find_close(struct w32_find *f)
{
	closedir(f->dir);
	free(f->path);
	free(f);
	return TRUE;
}

WINAPI HANDLE FindFirstFileW(const WCHAR *lpFileName, WIN32_FIND_DATAW *lpFindFileData)
{
	struct w32_find *f = calloc(1, sizeof *f);
	char *slash;
	f->path = w32_path_w(lpFileName);
	slash = strrchr(f->path, '/');	/* the code always asks for a pattern in a folder */
	*slash = 0;
	f->pattern = slash + 1;
	f->dir = opendir(slash == f->path ? "/" : f->path);
	if (!f->dir) {
		fail(errno);
		free(f->path);
		free(f);
		return INVALID_HANDLE_VALUE;
	}
	if (!find_next(f, lpFindFileData)) {
		find_close(f);
		return INVALID_HANDLE_VALUE;
	}
	w32_handle_add(&f->h, W32_FIND, f);
	return f;
}

WINAPI BOOL FindNextFileW(HANDLE hFindFile, WIN32_FIND_DATAW *lpFindFileData)
{
	struct w32_find *f = (struct w32_find *)w32_handle_find(hFindFile, W32_FIND, 0);
	return f && find_next(f, lpFindFileData);
}

WINAPI BOOL FindClose(HANDLE hFindFile)
{
	struct w32_find *f = (struct w32_find *)w32_handle_find(hFindFile, W32_FIND, 1);
	return f && find_close(f);
}
