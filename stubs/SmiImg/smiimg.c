/* Stand-in for SmiImg.dll (the device maker's SAMI subtitle renderer, not to be had; no served
   package draws .smi subtitles): it renders no text. A readable .smi gives a handle whose picture
   is all key color, so the overlay leaves the frame as it is, until the end of the movie. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "../handles.h"

#define KEY_COLOR 0xFFFF00FFu   /* opaque magenta, BGRA bytes FF 00 FF FF */

typedef struct { int64_t length; } Smi;

unsigned SMIMG_LoadFile(const char *pFileName, float fFrameRate, unsigned ulMovieLength)
{
    char *path = strdup(pFileName);     /* a Windows path: read it with slashes */
    for (char *c = path; *c; c++) if (*c == '\\') *c = '/';
    FILE *f = fopen(path, "rb");
    free(path);
    if (!f) return 0;
    fclose(f);
    Smi *s = malloc(sizeof(Smi));
    s->length = ulMovieLength;
    return handle_new(s);
}

void SMIIMG_Free(unsigned h)
{
    free(handle_free(h));
}

/* Fills the 32-bit wi x he picture and its key color: returns the time (ms) until which it holds. */
int64_t SMIIMG_GetImage32(unsigned h, int64_t dwTime, int wi, int he, uint32_t *pBMPdata, uint32_t *KeyColor)
{
    Smi *s = handle_get(h);
    if (!s) return -1;
    for (int64_t i = 0; i < (int64_t)wi * he; i++) pBMPdata[i] = KEY_COLOR;
    *KeyColor = KEY_COLOR;
    return s->length;
}
