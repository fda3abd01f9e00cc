/* Stand-in for this machine (Linux, no Windows): the user32 functions that Chatkie P/Invokes, and only
   those, built as libuser32.so beside the exe. Windows' windows do not exist here, so no window is
   found, enumerated or changed: lookups answer 0, EnumWindows calls back for none, the Is/Show/Set/
   Post/Send calls answer false or 0. The system DPI is 96. */
#include <stdint.h>
#include <stddef.h>

typedef int BOOL;
typedef BOOL (*WNDENUMPROC)(void *h, void *p);

void *FindWindow(const uint16_t *cls, const uint16_t *title) { (void)cls; (void)title; return NULL; }
void *GetForegroundWindow(void) { return NULL; }
void *GetWindow(void *h, uint32_t cmd) { (void)h; (void)cmd; return NULL; }
BOOL EnumWindows(WNDENUMPROC cb, void *p) { (void)cb; (void)p; return 1; }
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid) { (void)h; if (pid) *pid = 0; return 0; }
int GetWindowText(void *h, uint16_t *text, int max) { (void)h; if (text && max > 0) text[0] = 0; return 0; }
int GetWindowLong(void *h, int i) { (void)h; (void)i; return 0; }
BOOL GetWindowRect(void *h, void *r) { (void)h; (void)r; return 0; }
BOOL IsWindow(void *h) { (void)h; return 0; }
BOOL IsWindowVisible(void *h) { (void)h; return 0; }
BOOL IsIconic(void *h) { (void)h; return 0; }
BOOL IsHungAppWindow(void *h) { (void)h; return 0; }
BOOL ShowWindow(void *h, int cmd) { (void)h; (void)cmd; return 0; }
BOOL ShowWindowAsync(void *h, int cmd) { (void)h; (void)cmd; return 0; }
BOOL SetForegroundWindow(void *h) { (void)h; return 0; }
BOOL PostMessage(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
intptr_t SendMessageTimeout(void *h, uint32_t msg, intptr_t w, const uint16_t *l, uint32_t flags, uint32_t ms, intptr_t *res)
{ (void)h; (void)msg; (void)w; (void)l; (void)flags; (void)ms; if (res) *res = 0; return 0; }
BOOL PrintWindow(void *h, void *dc, uint32_t flags) { (void)h; (void)dc; (void)flags; return 0; }
BOOL ReleaseCapture(void) { return 0; }
uint32_t GetDpiForSystem(void) { return 96; }
uint32_t GetDpiForWindow(void *h) { (void)h; return 0; }
void *MonitorFromPoint(int64_t pt, uint32_t flags) { (void)pt; (void)flags; return NULL; }
int PrivateExtractIcons(const uint16_t *path, int index, int cx, int cy, void **icons, uint32_t *ids, uint32_t count, uint32_t flags)
{ (void)path; (void)index; (void)cx; (void)cy; (void)icons; (void)ids; (void)count; (void)flags; return 0; }
BOOL DestroyIcon(void *icon) { (void)icon; return 0; }
