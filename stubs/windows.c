/* Stand-in for Windows on Linux, not Windows itself: the few calls of user32, kernel32, shell32,
 * d3d11 and dxgi that the helper makes, as one small library. The build makes it user32.dll, with
 * kernel32.dll, shell32.dll, d3d11.dll and dxgi.dll linked to it, in the helper's output folder.
 * Env STUB_SCREEN names a binary PPM that is the one display (else black 1280x720); STUB_CURSOR
 * is the IDC id of the pointer's cursor (else 32512, the arrow). Input and LockWorkStation are
 * written as lines on stderr. */
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef intptr_t LRESULT;
typedef LRESULT (*WNDPROC)(void *, uint32_t, intptr_t, intptr_t);
typedef struct { int32_t x, y; } POINT;
typedef struct { void *hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;
typedef struct {
    uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra;
    void *instance, *icon, *cursor, *brush; const WCHAR *menu, *name; void *iconSmall;
} WNDCLASSEXW;
typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; int32_t data; uint32_t flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
    };
} INPUT;
typedef struct { uint32_t cbSize, flags; void *cursor; POINT pt; } CURSORINFO;

#define E_NOTIMPL ((HRESULT)0x80004001)
#define DXGI_ERROR_NOT_FOUND ((HRESULT)0x887A0002)
#define DXGI_ERROR_MORE_DATA ((HRESULT)0x887A0003)
#define DXGI_ERROR_ACCESS_LOST ((HRESULT)0x887A0026)
#define DXGI_ERROR_WAIT_TIMEOUT ((HRESULT)0x887A0027)
#define WM_CLIPBOARDUPDATE 0x031D

/* One lock for all state; one condition, broadcast on each change, for all waits. */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv = PTHREAD_COND_INITIALIZER;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }
static int weq(const WCHAR *a, const WCHAR *b) { while (*a && *a == *b) a++, b++; return *a == *b; }
static WCHAR *wdup(const WCHAR *s) { size_t n = (wlen(s) + 1) * 2; return memcpy(malloc(n), s, n); }

/* ---- Screen and pointer ---- */
static int screen_w, screen_h, cursor_x, cursor_y, locked;
static uint8_t *screen; /* BGRA rows of screen_w * 4 bytes */
static struct stat screen_stat;
static unsigned screen_version, pointer_version;

/* Reads STUB_SCREEN again when its modification time changed. Holds mu. */
static void load_screen(void) {
    const char *path = getenv("STUB_SCREEN");
    struct stat st;
    if (!path || stat(path, &st) != 0) {
        if (!screen) screen_w = 1280, screen_h = 720, screen = calloc(1280 * 720, 4);
        return;
    }
    if (screen && st.st_ino == screen_stat.st_ino && st.st_mtim.tv_sec == screen_stat.st_mtim.tv_sec
        && st.st_mtim.tv_nsec == screen_stat.st_mtim.tv_nsec) return;
    FILE *f = fopen(path, "rb");
    int w, h, max;
    if (!f) return;
    if (fscanf(f, "P6 %d %d %d", &w, &h, &max) == 3 && fgetc(f) != EOF && w > 0 && h > 0) {
        size_t n = (size_t)w * h, i = 0;
        uint8_t *px = malloc(n * 4), rgb[3];
        for (; i < n && fread(rgb, 1, 3, f) == 3; i++)
            px[i * 4] = rgb[2], px[i * 4 + 1] = rgb[1], px[i * 4 + 2] = rgb[0], px[i * 4 + 3] = 255;
        if (i == n) {
            free(screen);
            screen = px, screen_w = w, screen_h = h, screen_stat = st;
            screen_version++;
            pthread_cond_broadcast(&cv);
        } else free(px); /* still being written: read again next time */
    }
    fclose(f);
}

int GetSystemMetrics(int index) {
    pthread_mutex_lock(&mu);
    load_screen();
    int v = index == 78 ? screen_w : index == 79 ? screen_h : 0;
    pthread_mutex_unlock(&mu);
    return v;
}

uint32_t SendInput(uint32_t count, INPUT *inputs, int size) {
    pthread_mutex_lock(&mu);
    uint32_t taken = locked ? 0 : count;
    for (uint32_t i = 0; i < taken; i++) {
        INPUT *in = &inputs[i];
        if (in->type == 1) {
            fprintf(stderr, "input key vk=%u %s\n", in->ki.vk, in->ki.flags & 2 ? "up" : "down");
            continue;
        }
        if (in->mi.flags & 1) { /* MOUSEEVENTF_MOVE, absolute over the virtual desktop */
            load_screen();
            cursor_x = (int)((int64_t)in->mi.dx * screen_w / 65536);
            cursor_y = (int)((int64_t)in->mi.dy * screen_h / 65536);
            pointer_version++;
            pthread_cond_broadcast(&cv);
            fprintf(stderr, "input move %d,%d\n", cursor_x, cursor_y);
        }
        if (in->mi.flags & ~0xC001u)
            fprintf(stderr, "input mouse flags=0x%x data=%d\n", in->mi.flags & ~0xC001u, in->mi.data);
    }
    pthread_mutex_unlock(&mu);
    return taken;
}

int LockWorkStation(void) {
    pthread_mutex_lock(&mu);
    locked = 1;
    fprintf(stderr, "LockWorkStation\n");
    pthread_mutex_unlock(&mu);
    return 1;
}

int SetProcessDpiAwarenessContext(void *context) { return 1; }

/* The handle of a cursor is made from its id. */
void *LoadCursor(void *instance, intptr_t id) { return (void *)(0x10000 + id); }

int GetCursorInfo(CURSORINFO *info) {
    const char *id = getenv("STUB_CURSOR");
    pthread_mutex_lock(&mu);
    info->flags = 1;
    info->cursor = LoadCursor(0, id ? atoi(id) : 32512);
    info->pt = (POINT){cursor_x, cursor_y};
    pthread_mutex_unlock(&mu);
    return 1;
}

/* ---- Windows and messages: hwnd n is windows[n - 1] ---- */
static struct { WCHAR *name; WNDPROC proc; } classes[16];
static WNDPROC windows[16];
static int class_count, window_count;
static MSG queue[256];
static int queue_head, queue_len;

void *GetModuleHandleW(const WCHAR *name) { return (void *)0x400000; }

uint16_t RegisterClassExW(const WNDCLASSEXW *wc) {
    pthread_mutex_lock(&mu);
    int n = class_count < 16 ? class_count++ : -1;
    if (n >= 0) classes[n].name = wdup(wc->name), classes[n].proc = wc->proc;
    pthread_mutex_unlock(&mu);
    return n + 1;
}

void *CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *name, uint32_t style,
                      int x, int y, int w, int h, void *parent, void *menu, void *instance, void *param) {
    void *hwnd = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < class_count; i++)
        if (weq(classes[i].name, className) && window_count < 16) {
            windows[window_count++] = classes[i].proc;
            hwnd = (void *)(intptr_t)window_count;
            break;
        }
    pthread_mutex_unlock(&mu);
    return hwnd;
}

/* Holds mu. */
static int post(void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam) {
    if (queue_len == 256) return 0;
    queue[(queue_head + queue_len++) % 256] = (MSG){hwnd, message, wParam, lParam};
    pthread_cond_broadcast(&cv);
    return 1;
}

int PostMessageW(void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam) {
    pthread_mutex_lock(&mu);
    int ok = post(hwnd, message, wParam, lParam);
    pthread_mutex_unlock(&mu);
    return ok;
}

int GetMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max) {
    pthread_mutex_lock(&mu);
    while (queue_len == 0) pthread_cond_wait(&cv, &mu);
    *msg = queue[queue_head];
    queue_head = (queue_head + 1) % 256, queue_len--;
    pthread_mutex_unlock(&mu);
    return msg->message != 0x0012; /* WM_QUIT */
}

int TranslateMessage(const MSG *msg) { return 0; }

LRESULT DispatchMessageW(const MSG *msg) {
    intptr_t n = (intptr_t)msg->hwnd;
    return n >= 1 && n <= window_count ? windows[n - 1](msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

LRESULT DefWindowProcW(void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam) { return 0; }

/* ---- Clipboard, in memory ---- */
static struct { uint32_t format; void *data; } clip[32];
static int clip_count, clip_open, clip_changed, listener_count, format_count;
static void *clip_owner, *listeners[16];
static WCHAR *format_names[64];
static uint32_t clip_sequence = 1;

uint32_t RegisterClipboardFormatW(const WCHAR *name) {
    pthread_mutex_lock(&mu);
    int i = 0;
    while (i < format_count && !weq(format_names[i], name)) i++;
    if (i == format_count && format_count < 64) format_names[format_count++] = wdup(name);
    pthread_mutex_unlock(&mu);
    return i < 64 ? 0xC000 + i : 0;
}

int AddClipboardFormatListener(void *hwnd) {
    pthread_mutex_lock(&mu);
    if (listener_count < 16) listeners[listener_count++] = hwnd;
    pthread_mutex_unlock(&mu);
    return 1;
}

int OpenClipboard(void *hwnd) {
    pthread_mutex_lock(&mu);
    int ok = !clip_open || clip_owner == hwnd;
    if (ok) clip_open = 1, clip_owner = hwnd;
    pthread_mutex_unlock(&mu);
    return ok;
}

int CloseClipboard(void) {
    pthread_mutex_lock(&mu);
    clip_open = 0;
    if (clip_changed) {
        clip_changed = 0, clip_sequence++;
        for (int i = 0; i < listener_count; i++) post(listeners[i], WM_CLIPBOARDUPDATE, 0, 0);
    }
    pthread_mutex_unlock(&mu);
    return 1;
}

int EmptyClipboard(void) {
    pthread_mutex_lock(&mu);
    while (clip_count) free(clip[--clip_count].data);
    clip_changed = 1;
    pthread_mutex_unlock(&mu);
    return 1;
}

/* Holds mu. */
static int find_format(uint32_t format) {
    for (int i = 0; i < clip_count; i++) if (clip[i].format == format) return i;
    return -1;
}

void *SetClipboardData(uint32_t format, void *data) {
    pthread_mutex_lock(&mu);
    int i = find_format(format);
    if (i < 0 && clip_count < 32) i = clip_count++;
    else if (i >= 0) free(clip[i].data);
    if (i >= 0) clip[i].format = format, clip[i].data = data, clip_changed = 1;
    pthread_mutex_unlock(&mu);
    return i >= 0 ? data : 0;
}

void *GetClipboardData(uint32_t format) {
    pthread_mutex_lock(&mu);
    int i = find_format(format);
    pthread_mutex_unlock(&mu);
    return i >= 0 ? clip[i].data : 0;
}

int IsClipboardFormatAvailable(uint32_t format) { return GetClipboardData(format) != 0; }

uint32_t GetClipboardSequenceNumber(void) { return clip_sequence; }

/* Global memory: a handle is its block. */
void *GlobalAlloc(uint32_t flags, size_t bytes) { return flags & 0x40 ? calloc(1, bytes) : malloc(bytes); }
void *GlobalLock(void *mem) { return mem; }
int GlobalUnlock(void *mem) { return 0; }
void *GlobalFree(void *mem) { free(mem); return 0; }

/* A DROPFILES block: pFiles, then wide paths each ended by a null, and one more null. */
uint32_t DragQueryFileW(void *drop, uint32_t index, WCHAR *buf, uint32_t size) {
    const WCHAR *p = (const WCHAR *)((uint8_t *)drop + *(uint32_t *)drop);
    uint32_t n = 0;
    for (; *p; n++, p += wlen(p) + 1) {
        if (n != index) continue;
        uint32_t len = wlen(p);
        if (!buf) return len;
        if (len >= size) len = size - 1;
        memcpy(buf, p, len * 2);
        buf[len] = 0;
        return len;
    }
    return index == 0xFFFFFFFF ? n : 0;
}

/* ---- D3D11 and DXGI: one adapter, one output (the screen). Each object answers every
 * QueryInterface with itself; slots the helper does not call return E_NOTIMPL. ---- */
typedef struct Obj {
    void **vt;
    long refs;
    int w, h, pitch, first;
    uint8_t *px;              /* a texture's pixels; a duplication's last image */
    unsigned image, pointer;  /* a duplication's last versions seen */
    int32_t dirty[4];
} Obj;
typedef struct { int64_t present, mouse; uint32_t frames; int32_t coalesced, masked; POINT pos; int32_t visible;
                 uint32_t metadata, shape; } FRAME_INFO;
typedef struct { uint32_t type, w, h, pitch; POINT hot; } SHAPE_INFO;

static HRESULT not_implemented(void) { return E_NOTIMPL; }
static HRESULT query(Obj *o, const void *iid, void **out) { __atomic_add_fetch(&o->refs, 1, 0); *out = o; return 0; }
static uint32_t add_ref(Obj *o) { return __atomic_add_fetch(&o->refs, 1, 0); }
static uint32_t release(Obj *o) {
    long n = __atomic_sub_fetch(&o->refs, 1, 0);
    if (n == 0) free(o->px), free(o);
    return n;
}

/* A vtable of count slots: IUnknown, then (slot, function) pairs up to -1. */
static void **vtable(int count, ...) {
    void **vt = malloc(count * sizeof(void *));
    for (int i = 0; i < count; i++) vt[i] = (void *)not_implemented;
    vt[0] = (void *)query, vt[1] = (void *)add_ref, vt[2] = (void *)release;
    va_list ap;
    va_start(ap, count);
    for (int slot; (slot = va_arg(ap, int)) >= 0;) vt[slot] = va_arg(ap, void *);
    va_end(ap);
    return vt;
}

static Obj *new_obj(void **vt, int w, int h, int pitch) {
    Obj *o = malloc(sizeof(Obj));
    *o = (Obj){vt, 1, w, h, pitch, 1, calloc((size_t)pitch * h, 1)};
    return o;
}

/* Static objects: their count never reaches 0. */
static Obj factory = {.refs = 1L << 40}, adapter = {.refs = 1L << 40}, output = {.refs = 1L << 40},
           device = {.refs = 1L << 40}, context = {.refs = 1L << 40};
static void **duplication_vt, **texture_vt;

static HRESULT enum_adapters(Obj *self, uint32_t i, void **out) {
    if (i > 0) return DXGI_ERROR_NOT_FOUND;
    *out = &adapter;
    return 0;
}

static HRESULT enum_outputs(Obj *self, uint32_t i, void **out) {
    if (i > 0) return DXGI_ERROR_NOT_FOUND;
    *out = &output;
    return 0;
}

static HRESULT output_desc(Obj *self, uint8_t *desc) {
    memset(desc, 0, 96); /* DeviceName[32], DesktopCoordinates at 64, AttachedToDesktop, Rotation */
    pthread_mutex_lock(&mu);
    load_screen();
    int32_t v[4] = {0, 0, screen_w, screen_h}, attached[2] = {1, 1};
    pthread_mutex_unlock(&mu);
    memcpy(desc + 64, v, 16);
    memcpy(desc + 80, attached, 8);
    return 0;
}

static HRESULT duplicate_output(Obj *self, void *dev, void **out) {
    pthread_mutex_lock(&mu);
    load_screen();
    *out = new_obj(duplication_vt, screen_w, screen_h, screen_w * 4);
    pthread_mutex_unlock(&mu);
    return 0;
}

/* Rows are padded past width * 4, as a GPU's may be. */
static HRESULT create_texture(Obj *self, const uint32_t *desc, const void *data, void **out) {
    *out = new_obj(texture_vt, desc[0], desc[1], desc[0] * 4 + 64);
    return 0;
}

static HRESULT map(Obj *self, Obj *res, uint32_t sub, int type, uint32_t flags, void **mapped) {
    mapped[0] = res->px;
    ((uint32_t *)mapped)[2] = res->pitch, ((uint32_t *)mapped)[3] = res->pitch * res->h;
    return 0;
}

static void copy_resource(Obj *self, Obj *dst, Obj *src) {
    for (int y = 0; y < dst->h && y < src->h; y++)
        memcpy(dst->px + (size_t)y * dst->pitch, src->px + (size_t)y * src->pitch, (dst->w < src->w ? dst->w : src->w) * 4);
}

/* Waits for the image or the pointer to change. The frame's resource is the duplication itself,
 * holding the image as it was at this frame. */
static HRESULT acquire_next_frame(Obj *d, uint32_t timeout, FRAME_INFO *info, void **res) {
    static int64_t tick;
    pthread_mutex_lock(&mu);
    for (uint32_t waited = 0;; waited += 20) {
        load_screen();
        if (screen_w != d->w || screen_h != d->h) {
            pthread_mutex_unlock(&mu);
            return DXGI_ERROR_ACCESS_LOST;
        }
        if (d->first || d->image != screen_version || d->pointer != pointer_version) break;
        if (waited >= timeout) {
            pthread_mutex_unlock(&mu);
            return DXGI_ERROR_WAIT_TIMEOUT;
        }
        struct timespec t;
        clock_gettime(CLOCK_REALTIME, &t);
        t.tv_nsec += 20000000;
        if (t.tv_nsec >= 1000000000) t.tv_sec++, t.tv_nsec -= 1000000000;
        pthread_cond_timedwait(&cv, &mu, &t);
    }
    memset(info, 0, sizeof *info);
    if (d->first || d->image != screen_version) {
        /* The bounding box of the pixels that changed. */
        int x0 = d->w, y0 = d->h, x1 = 0, y1 = 0;
        for (int y = 0; y < d->h; y++)
            for (int x = 0; x < d->w; x++)
                if (memcmp(d->px + ((size_t)y * d->w + x) * 4, screen + ((size_t)y * d->w + x) * 4, 4)) {
                    if (x < x0) x0 = x;
                    if (y < y0) y0 = y;
                    if (x >= x1) x1 = x + 1;
                    if (y >= y1) y1 = y + 1;
                }
        memcpy(d->px, screen, (size_t)d->w * d->h * 4);
        d->image = screen_version;
        if (d->first || x1 > x0) {
            info->present = ++tick, info->frames = 1;
            info->metadata = d->first ? 0 : 16; /* no metadata: the whole screen */
            memcpy(d->dirty, (int32_t[4]){x0, y0, x1, y1}, 16);
        }
    }
    if (d->first || d->pointer != pointer_version) {
        info->mouse = ++tick, info->pos = (POINT){cursor_x, cursor_y}, info->visible = 1;
        info->shape = d->first ? 256 : 0;
        d->pointer = pointer_version;
    }
    d->first = 0;
    pthread_mutex_unlock(&mu);
    *res = d;
    add_ref(d);
    return 0;
}

static HRESULT dirty_rects(Obj *d, uint32_t size, int32_t *rects, uint32_t *needed) {
    *needed = 16;
    if (size < 16) return DXGI_ERROR_MORE_DATA;
    memcpy(rects, d->dirty, 16);
    return 0;
}

static HRESULT move_rects(Obj *d, uint32_t size, void *rects, uint32_t *needed) {
    *needed = 0;
    return 0;
}

/* A 32x32 monochrome arrow: the AND mask's rows, then the XOR mask's. Inside the triangle AND is 0
 * (drawn): XOR 0 is its black edge, 1 its white fill. Outside AND is 1 and XOR 0 (transparent). */
static HRESULT pointer_shape(Obj *d, uint32_t size, uint8_t *buf, uint32_t *needed, SHAPE_INFO *info) {
    *needed = 256;
    if (size < 256) return DXGI_ERROR_MORE_DATA;
    memset(buf, 0, 256);
    for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++) {
            int inside = y < 16 && x <= y, edge = x == 0 || x == y || y == 15;
            if (!inside) buf[y * 4 + x / 8] |= 0x80 >> (x & 7);
            else if (!edge) buf[128 + y * 4 + x / 8] |= 0x80 >> (x & 7);
        }
    *info = (SHAPE_INFO){1, 32, 64, 4, {0, 0}};
    return 0;
}

static HRESULT release_frame(Obj *d) { return 0; }

__attribute__((constructor)) static void init(void) {
    factory.vt = vtable(14, 12, enum_adapters, -1);
    adapter.vt = vtable(11, 7, enum_outputs, -1);
    output.vt = vtable(23, 7, output_desc, 22, duplicate_output, -1);
    device.vt = vtable(43, 5, create_texture, -1);
    context.vt = vtable(115, 14, map, 47, copy_resource, -1);
    duplication_vt = vtable(15, 8, acquire_next_frame, 9, dirty_rects, 10, move_rects, 11, pointer_shape,
                            14, release_frame, -1);
    texture_vt = vtable(12, -1);
}

HRESULT CreateDXGIFactory1(const void *iid, void **out) {
    *out = &factory;
    return 0;
}

HRESULT D3D11CreateDevice(void *adapter, int type, void *software, uint32_t flags, const int *levels,
                          uint32_t level_count, uint32_t sdk, void **dev, int *level, void **ctx) {
    if (dev) *dev = &device;
    if (level) *level = 0xb000;
    if (ctx) *ctx = &context;
    return 0;
}
