/* Stand-in for ipf33.dll, the Windows library that reads and writes IPH images, which can't be
 * had here. It holds only the three functions that src/png2iph.cs calls, and follows the IPH
 * file layout: a 0x58-byte RIFF header, then 16-bit pixel words, plain or compressed. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Same fields, order and sizes as ImageInfo in src/png2iph.cs, which passes it by reference. */
typedef struct {
    int f;
    int width, height;
    int x, y;
    int cellWidth, cellHeight;
    int transparentColor;
    unsigned short *image;
    unsigned int fourcc;
    int format;
} ImageInfo;

/* All numbers in the file are little-endian, whatever the host is. */
static void put16(unsigned char *p, unsigned v) { p[0] = v & 0xFF; p[1] = (v >> 8) & 0xFF; }
static void put32(unsigned char *p, unsigned v) { put16(p, v & 0xFFFF); put16(p + 2, v >> 16); }
static unsigned get16(const unsigned char *p) { return p[0] | p[1] << 8; }
static unsigned get32(const unsigned char *p) { return get16(p) | get16(p + 2) << 16; }

/* Reading past the end marks the reader bad, so that data that ends early fails the whole read. */
typedef struct { const unsigned char *p, *end; int bad; } Reader;

static int next(Reader *r) {
    if (r->p < r->end) return *r->p++;
    r->bad = 1;
    return -1;
}

static unsigned next16(Reader *r) {
    unsigned lo = next(r);
    return (lo | next(r) << 8) & 0xFFFF;
}

/* Each row holds its colours, then its flags. Codes that run past the row's width are dropped. */
static void decode(Reader *r, unsigned short *img, int w, int h) {
    for (int y = 0; y < h && !r->bad; y++) {
        unsigned short *row = img + (size_t)y * w;
        unsigned p = 0;
        int c, x = 0, k = 0;

        if (next(r) == 0) {
            for (; x < w; x++) row[x] = next16(r);
            next(r);
        } else {
            while ((c = next(r)) != 0xFF && !r->bad) {
                int n = 1, d = c & 0x7F;
                if (c == 0xFE) {
                    n = next(r) + 1;
                    p = next16(r);
                } else if (c < 0x80) {
                    p = c << 8 | next(r);
                } else {
                    /* A step moves each channel of the previous word by -2 to +2. */
                    p = (((p & 0x1F) + d / 25 % 5 - 2) | (((p >> 5) & 0x1F) + d / 5 % 5 - 2) << 5
                        | (((p >> 10) & 0x1F) + d % 5 - 2) << 10) & 0x7FFF;
                }
                for (; n > 0; n--, x++)
                    if (x < w) row[x] = p;
            }
        }

        if (next(r) == 0) {
            next(r);
            continue;
        }
        /* Each flag byte holds six pixels, the leftmost in bit 5. */
        while ((c = next(r)) != 0xFF && !r->bad) {
            int n = 1, bits = c;
            if (c >= 0x80) {
                bits = c & 0x7F;
                n = next(r) + 1;
            }
            for (; n > 0; n--, k++)
                for (int i = 0; i < 6; i++)
                    if ((bits >> (5 - i) & 1) && k * 6 + i < w) row[k * 6 + i] |= 0x8000;
        }
    }
}

int IPFDLL_ReadIPF(const char *filename, ImageInfo *info) {
    FILE *fp = fopen(filename, "rb");
    if (!fp) return 0;
    fseek(fp, 0, SEEK_END);
    long size = ftell(fp);
    rewind(fp);
    unsigned char *file = size >= 0x58 ? malloc(size) : NULL;
    int ok = file && fread(file, 1, size, fp) == (size_t)size;
    fclose(fp);

    /* "IPH" compares four bytes with its terminator, which is the older form type IPH\0. */
    ok = ok && !memcmp(file, "RIFF", 4) && !memcmp(file + 0x38, "bmp ", 4)
        && (!memcmp(file + 0x08, "IPH ", 4) || !memcmp(file + 0x08, "IPH", 4))
        && get16(file + 0x50) == 16;
    unsigned short *img = NULL;
    if (ok) {
        int w = get16(file + 0x40), h = get16(file + 0x42);
        /* The pixel data ends where the length at 0x3C, counted from 0x38, says. */
        size_t end = 0x38 + (size_t)get32(file + 0x3C);
        Reader r = { file + 0x58, file + (end < (size_t)size ? end : (size_t)size), 0 };
        /* One spare word, so that an empty image still allocates and the caller reports it. */
        img = calloc((size_t)w * h + 1, 2);
        if (!img)
            r.bad = 1;
        else if (get16(file + 0x52) == 1)
            decode(&r, img, w, h);
        else
            for (size_t i = 0; i < (size_t)w * h; i++) img[i] = next16(&r);
        ok = !r.bad;
        if (ok) {
            info->width = w;
            info->height = h;
            info->x = get16(file + 0x48);
            info->y = get16(file + 0x4A);
            info->cellWidth = get16(file + 0x4C);
            info->cellHeight = get16(file + 0x4E);
            info->transparentColor = get16(file + 0x54);
            info->fourcc = get32(file + 0x08);
            info->image = img;
        }
    }
    if (!ok) free(img);
    free(file);
    return ok;
}

int IPFDLL_WriteIPF16(const char *filename, ImageInfo *info, const char *fourcc, int format,
    void *hwnd) {
    unsigned char h[0x58] = { 0 };
    size_t count = (size_t)info->width * info->height;
    (void)format;
    (void)hwnd;

    memcpy(h, "RIFF", 4);
    put32(h + 0x04, 0x38);
    strncpy((char *)h + 0x08, fourcc, 4);
    memcpy(h + 0x0C, "fmt ", 4);
    put32(h + 0x10, 0x24);
    put32(h + 0x14, 0x00020001);
    memcpy(h + 0x38, "bmp ", 4);
    put32(h + 0x3C, 0x20 + count * 2);
    put16(h + 0x40, info->width);
    put16(h + 0x42, info->height);
    put16(h + 0x48, info->x);
    put16(h + 0x4A, info->y);
    put16(h + 0x4C, info->cellWidth);
    put16(h + 0x4E, info->cellHeight);
    put16(h + 0x50, 16);
    put16(h + 0x54, info->transparentColor);

    FILE *fp = fopen(filename, "wb");
    if (!fp) return 0;
    /* The words are written as they lie in memory, which on a little-endian host is the file's
     * order. */
    int ok = fwrite(h, 1, sizeof h, fp) == sizeof h && fwrite(info->image, 2, count, fp) == count;
    return (fclose(fp) == 0) && ok;
}

void _plib_free(void *mem) {
    free(mem);
}
