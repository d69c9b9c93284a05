/* Stand-in for Windows' user32.dll, for running OriginUpdater under Mono on Linux.
   Mono finds it as libuser32.so through LD_LIBRARY_PATH. Only MessageBoxW is here:
   it writes the caption and text to standard error and answers IDOK. */
#include <stdio.h>
#include <stdint.h>

/* Mono hands CharSet.Unicode strings over as UTF-16; this writes them as UTF-8. */
static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *hwnd, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)hwnd; (void)type;
    fputc('[', stderr); put_utf16(caption); fputs("] ", stderr);
    put_utf16(text); fputc('\n', stderr);
    return 1; /* IDOK */
}
