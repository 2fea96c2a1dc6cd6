/* Stand-in for Windows: the gdi32 and kernel32 calls of the decoder and PDFium's Windows-only
   FPDF_RenderPage(HDC ...). Built into libwin32.so and linked to the real libpdfium.so, so every
   other FPDF_ call reaches the real library through it. A DC holds the DIB selected into it; a
   page is rendered by the real PDFium into that DIB's own bits. */
#include <stdint.h>
#include <stdlib.h>
#include "fpdfview.h"

typedef struct { int width, height, bpp, stride; void *bits; } Dib;
typedef struct { Dib *selected; } Dc;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bpp; } BitmapInfoHeader;

void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(Dc)); }
int DeleteDC(void *dc) { free(dc); return 1; }

void *SelectObject(void *dc, void *object)
{
	Dib *old = ((Dc *)dc)->selected;
	((Dc *)dc)->selected = object;
	return old;
}

void *CreateDIBSection(void *dc, const BitmapInfoHeader *info, unsigned usage, void **bits, void *section, unsigned offset)
{
	Dib *dib = malloc(sizeof(Dib));
	dib->width = info->width;
	dib->height = abs(info->height);
	dib->bpp = info->bpp;
	dib->stride = (dib->width * dib->bpp + 31) / 32 * 4;
	dib->bits = *bits = calloc(dib->height, dib->stride);
	return dib;
}

int DeleteObject(void *object)
{
	free(((Dib *)object)->bits);
	free(object);
	return 1;
}

/* A global block is its own handle and never moves. */
void *GlobalAlloc(unsigned flags, unsigned size) { return (flags & 0x40) ? calloc(1, size) : malloc(size); }
void *GlobalLock(void *handle) { return handle; }
void *GlobalHandle(void *pointer) { return pointer; }
int GlobalUnlock(void *handle) { return 0; }
void *GlobalFree(void *handle) { free(handle); return NULL; }

/* The page is drawn on white, as on paper, over the whole of the bitmap selected into the DC. */
void FPDF_RenderPage(Dc *dc, FPDF_PAGE page, int x, int y, int width, int height, int rotate, int flags)
{
	Dib *dib = dc->selected;
	int format = dib->bpp == 8 ? FPDFBitmap_Gray : dib->bpp == 24 ? FPDFBitmap_BGR : FPDFBitmap_BGRx;
	FPDF_BITMAP bitmap = FPDFBitmap_CreateEx(dib->width, dib->height, format, dib->bits, dib->stride);
	FPDFBitmap_FillRect(bitmap, 0, 0, dib->width, dib->height, 0xFFFFFFFF);
	FPDF_RenderPageBitmap(bitmap, page, x, y, width, height, rotate, flags);
	FPDFBitmap_Destroy(bitmap);
}
