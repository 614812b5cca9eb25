/* Stand-in for the two Windows GDI functions (gdi32.dll) that the context menu (CloudContextMenu)
   calls to hand its 16x16 menu icons to Explorer: CreateDIBSection makes a device-independent bitmap
   in memory (the handle owns the pixel buffer it returns through ppvBits), DeleteObject frees it.
   Built as libgdi32.so beside TALRORO.ShellExtensionMenu.dll; its .dll.config points Mono's
   "gdi32.dll" at it (Mono maps gdi32 to libgdiplus, which has neither function). */
#include <stdint.h>
#include <stdlib.h>

typedef struct {
    uint32_t biSize;
    int32_t biWidth;
    int32_t biHeight;
    uint16_t biPlanes;
    uint16_t biBitCount;
    uint32_t biCompression;
    uint32_t biSizeImage;
    int32_t biXPelsPerMeter;
    int32_t biYPelsPerMeter;
    uint32_t biClrUsed;
    uint32_t biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
    int32_t width;
    int32_t height;
    uint16_t bitCount;
    unsigned char bits[];
} DIBSECTION;

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *pbmi, uint32_t usage, void **ppvBits, void *hSection, uint32_t offset)
{
    int32_t height = pbmi->biHeight < 0 ? -pbmi->biHeight : pbmi->biHeight;
    size_t stride = (((size_t)pbmi->biWidth * pbmi->biBitCount + 31) / 32) * 4;
    DIBSECTION *dib;
    if (ppvBits) *ppvBits = NULL;
    if (hSection || pbmi->biWidth <= 0 || height == 0 || pbmi->biBitCount == 0) return NULL;
    dib = calloc(1, sizeof(DIBSECTION) + stride * height);
    if (!dib) return NULL;
    dib->width = pbmi->biWidth;
    dib->height = pbmi->biHeight;
    dib->bitCount = pbmi->biBitCount;
    if (ppvBits) *ppvBits = dib->bits;
    return dib;
}

int DeleteObject(void *hObject)
{
    if (!hObject) return 0;
    free(hObject);
    return 1;
}
