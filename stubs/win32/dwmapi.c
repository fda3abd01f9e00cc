/* Stand-in for this machine (Linux, no Windows): the dwmapi functions that Chatkie P/Invokes, and only
   those, built as libdwmapi.so beside the exe. There is no desktop window manager to ask: E_NOTIMPL. */
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)

int32_t DwmSetWindowAttribute(void *h, int attr, const void *value, int size) { (void)h; (void)attr; (void)value; (void)size; return E_NOTIMPL; }
int32_t DwmGetWindowAttribute(void *h, int attr, void *value, int size) { (void)h; (void)attr; (void)value; (void)size; return E_NOTIMPL; }
