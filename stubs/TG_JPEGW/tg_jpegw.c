/* Stand-in for TG_JPEGW.dll (the device maker's pixel library, not to be had): the conversions
   syredex.exe's subtitle overlay calls. I420 frames have luma rows padded to 4 bytes and chroma
   planes half that width by half the height rounded up (as TG_MOVIE's stand-in writes them);
   RGB pictures are 24- or 32-bit BGR(A), rows padded to 4 bytes, top row first. */
#include <stdint.h>

static int clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
static int rgb_stride(int width, int bitspixel) { return (width * (bitspixel / 8) + 3) & ~3; }

static void i420_planes(uint8_t *y, int width, int height, int uv_flip, uint8_t **u, uint8_t **v, int *ys, int *cs)
{
    *ys = (width + 3) & ~3;
    *cs = *ys / 2;
    *u = y + *ys * height;
    *v = *u + *cs * ((height + 1) / 2);
    if (uv_flip) { uint8_t *t = *u; *u = *v; *v = t; }
}

void I420toRGB(uint8_t *yptr, int uv_flip, uint8_t *bptr, int width, int height, int bitspixel, short brightness)
{
    uint8_t *u, *v;
    int ys, cs, bs = rgb_stride(width, bitspixel), px = bitspixel / 8;
    i420_planes(yptr, width, height, uv_flip, &u, &v, &ys, &cs);
    for (int j = 0; j < height; j++)
        for (int i = 0; i < width; i++) {
            int c = 298 * (yptr[j * ys + i] - 16 + brightness);
            int d = u[(j / 2) * cs + i / 2] - 128, e = v[(j / 2) * cs + i / 2] - 128;
            uint8_t *p = bptr + j * bs + i * px;
            p[0] = clamp((c + 516 * d + 128) >> 8);
            p[1] = clamp((c - 100 * d - 208 * e + 128) >> 8);
            p[2] = clamp((c + 409 * e + 128) >> 8);
            if (px == 4) p[3] = 0xFF;
        }
}

int RGBtoI420(uint8_t *bptr, int width, int height, int bitspixel, uint8_t *yptr, int uv_flip)
{
    uint8_t *u, *v;
    int ys, cs, bs = rgb_stride(width, bitspixel), px = bitspixel / 8;
    if (px != 3 && px != 4) return 0;
    i420_planes(yptr, width, height, uv_flip, &u, &v, &ys, &cs);
    for (int j = 0; j < height; j++)
        for (int i = 0; i < width; i++) {
            uint8_t *p = bptr + j * bs + i * px;
            int b = p[0], g = p[1], r = p[2];
            yptr[j * ys + i] = ((66 * r + 129 * g + 25 * b + 128) >> 8) + 16;
            if (!(j & 1) && !(i & 1)) {
                u[(j / 2) * cs + i / 2] = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                v[(j / 2) * cs + i / 2] = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
            }
        }
    return 1;
}

/* Copies the xlen x ylen rectangle at (sx, sy) of src to (x, y) of dest, leaving the destination
   where the source pixel has the key color. */
void MemBitBltSrcKeyColor(uint8_t *dest, int dwidth, int dheight, int dbitspixel, int x, int y, int xlen, int ylen,
                          uint8_t *src, int swidth, int sheight, int sbitspixel, int sx, int sy, int kcolor)
{
    int dpx = dbitspixel / 8, spx = sbitspixel / 8;
    int ds = rgb_stride(dwidth, dbitspixel), ss = rgb_stride(swidth, sbitspixel);
    uint32_t key = (uint32_t)kcolor & (spx == 4 ? 0xFFFFFFFF : 0xFFFFFF);
    for (int j = 0; j < ylen; j++) {
        if (y + j < 0 || y + j >= dheight || sy + j < 0 || sy + j >= sheight) continue;
        for (int i = 0; i < xlen; i++) {
            if (x + i < 0 || x + i >= dwidth || sx + i < 0 || sx + i >= swidth) continue;
            uint8_t *s = src + (sy + j) * ss + (sx + i) * spx, *d = dest + (y + j) * ds + (x + i) * dpx;
            uint32_t c = s[0] | s[1] << 8 | s[2] << 16 | (spx == 4 ? (uint32_t)s[3] << 24 : 0);
            if (c == key) continue;
            d[0] = s[0]; d[1] = s[1]; d[2] = s[2];
            if (dpx == 4) d[3] = spx == 4 ? s[3] : 0xFF;
        }
    }
}
