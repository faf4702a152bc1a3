/* Stand-in for Windows' user32.dll on Linux: only MessageBoxW, the one function the launcher
 * imports from it (src/Program.cs). It writes the caption and the text to stderr as UTF-8 and
 * answers IDOK, as if the player had pressed OK. Not part of the launcher; see the README. */
#include <stdint.h>
#include <stdio.h>

/* The launcher declares CharSet.Unicode, so both strings arrive as NUL-terminated UTF-16. */
static void put_utf16(const uint16_t *s)
{
    if (!s) return;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c <= 0xDBFF && s[1] >= 0xDC00 && s[1] <= 0xDFFF)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        else if (c >= 0xD800 && c <= 0xDFFF)
            c = 0xFFFD; /* a lone surrogate */
        if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
        else { fputc(0xF0 | (c >> 18), stderr); fputc(0x80 | ((c >> 12) & 0x3F), stderr); fputc(0x80 | ((c >> 6) & 0x3F), stderr); fputc(0x80 | (c & 0x3F), stderr); }
    }
}

/* int MessageBoxW(HWND owner, LPCWSTR text, LPCWSTR caption, UINT type) */
int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner; (void)type;
    fputs("[MessageBoxW] ", stderr);
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
