/* Stand-in for user32's DestroyIcon: the icons of shell32.c are GDI+ bitmaps. */
#include "w32standin.h"

WINAPI BOOL DestroyIcon(void *hIcon)
{
	int (*dispose)(void *) = w32_gdip("GdipDisposeImage");
	return dispose && dispose(hIcon) == 0;
}
