/* Part of the stand-ins for this machine (stubs/win32): UTF-8, as Linux gives names, to the UTF-16 that
   Windows' wide functions answer in. Included by the .c files that need it. */
#include <stddef.h>
#include <stdint.h>

/* UTF-8 to UTF-16 (code points above U+FFFF as surrogate pairs); at most max - 1 units and a 0. */
static inline int utf16(const unsigned char *s, size_t len, uint16_t *out, int max)
{
    int n = 0;
    size_t i = 0;
    while (i < len && n < max - 1)
    {
        uint32_t c = s[i++];
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && i < len) c = c << 6 | (s[i++] & 0x3F);
        if (c > 0xFFFF)
        {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | c >> 10);
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        }
        else out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}
