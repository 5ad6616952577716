/* Stand-in for Windows' shell32/user32/ole32/kernel32/shlwapi on Linux: exports the functions the project declares; Windows Forms work is forwarded to Win32.cs. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <malloc.h>

typedef intptr_t P;
typedef uint16_t W; /* one UTF-16 unit (wchar_t is 4 bytes here) */
typedef uint32_t U;
typedef int32_t I;
#define E_FAIL ((I)0x80004005)
#define E_NOINTERFACE ((I)0x80004002)

/* The C# part: called with the exported function's name and its arguments widened to pointer size. */
typedef P (*dispatch_t)(const char *fn, P *args);
static dispatch_t cs;
void win32stub_install(dispatch_t d) { cs = d; }
/* Calls a callback the project passed (EnumWindowsProc). */
I win32stub_call(P fn, P a, P b) { return ((I (*)(P, P))fn)(a, b); }

#define FWD(fail, ...) { P a_[] = {0, __VA_ARGS__}; return cs ? cs(__func__, a_ + 1) : (fail); }

/* kernel32: global memory over malloc, the allocator of Marshal.AllocHGlobal/FreeHGlobal under Mono. */
P GlobalAlloc(U flags, uint64_t n)
{
    if (!cs) return 0;
    n = (U)n; /* callers declare the size as int or as UIntPtr */
    return (P)((flags & 0x40) ? calloc(1, n ? n : 1) : malloc(n ? n : 1));
}
P GlobalLock(P h) { return cs ? h : 0; }
I GlobalUnlock(P h) { (void)h; return 0; } /* FALSE: no lock left */
I GlobalUnLock(P h) { (void)h; return 0; }

/* shell32: SHGetMalloc gives a native COM IMalloc over malloc/free, the allocator of Marshal.AllocCoTaskMem/FreeCoTaskMem.
   Each call makes its own object, so each caller's runtime wrapper is its own: Mono shares one wrapper per pointer
   between threads, and a thread releasing it breaks another thread's use of it. */
typedef struct { void **vt; int refs; } Malloc;
static const unsigned char iid_unknown[16] = {0,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46};
static const unsigned char iid_malloc[16] = {2,0,0,0, 0,0, 0,0, 0xC0,0,0,0,0,0,0,0x46};
static U m_addref(Malloc *m) { return __atomic_add_fetch(&m->refs, 1, __ATOMIC_SEQ_CST); }
static U m_release(Malloc *m)
{
    int r = __atomic_sub_fetch(&m->refs, 1, __ATOMIC_SEQ_CST);
    if (!r) free(m);
    return r;
}
static I m_qi(Malloc *m, const void *iid, void **out)
{
    if (!memcmp(iid, iid_unknown, 16) || !memcmp(iid, iid_malloc, 16)) { m_addref(m); *out = m; return 0; }
    *out = 0;
    return E_NOINTERFACE;
}
static void *m_alloc(Malloc *m, size_t n) { (void)m; return malloc(n); }
static void *m_realloc(Malloc *m, void *p, size_t n) { (void)m; return realloc(p, n); }
static void m_free(Malloc *m, void *p) { (void)m; free(p); }
static size_t m_size(Malloc *m, void *p) { (void)m; return p ? malloc_usable_size(p) : (size_t)-1; }
static I m_did(Malloc *m, void *p) { (void)m; (void)p; return -1; }
static void m_min(Malloc *m) { (void)m; }
static void *malloc_vt[] = {m_qi, m_addref, m_release, m_alloc, m_realloc, m_free, m_size, m_did, m_min};
I SHGetMalloc(P *out)
{
    Malloc *m = cs ? malloc(sizeof *m) : 0;
    if (m) { m->vt = malloc_vt; m->refs = 1; }
    *out = (P)m;
    return m ? 0 : E_FAIL;
}

/* user32: clipboard format names, ids from 0xC000 up; usable before install (static initializers call it). */
static W *fmt_names[0x400];
static int fmt_count;
static int wlen(const W *s) { int n = 0; while (s[n]) n++; return n; }
static int weq_nocase(const W *a, const W *b)
{
    for (;; a++, b++) {
        W x = *a >= 'a' && *a <= 'z' ? *a - 32 : *a, y = *b >= 'a' && *b <= 'z' ? *b - 32 : *b;
        if (x != y) return 0;
        if (!x) return 1;
    }
}
U RegisterClipboardFormatW(const W *name)
{
    if (!name || !*name) return 0;
    for (int i = 0; i < fmt_count; i++)
        if (weq_nocase(fmt_names[i], name)) return 0xC000 + i;
    if (fmt_count == 0x400) return 0;
    int n = (wlen(name) + 1) * 2;
    fmt_names[fmt_count] = memcpy(malloc(n), name, n);
    return 0xC000 + fmt_count++;
}
static I copy_out(const W *s, int n, W *buf, int max)
{
    if (max <= 0 || !buf) return 0;
    if (n > max - 1) n = max - 1;
    memcpy(buf, s, n * 2);
    buf[n] = 0;
    return n;
}
I GetClipboardFormatNameW(U fmt, W *buf, I max)
{
    fmt &= 0xFFFF;
    if (fmt < 0xC000 || fmt >= 0xC000u + fmt_count) { if (buf && max > 0) buf[0] = 0; return 0; }
    const W *s = fmt_names[fmt - 0xC000];
    return copy_out(s, wlen(s), buf, max);
}

static U copy_a(const unsigned char *s, W *buf, U max) /* ANSI (ASCII here) into UTF-16 */
{
    U i = 0;
    if (!max || !buf) return 0;
    for (; s[i] && i + 1 < max; i++) buf[i] = s[i];
    buf[i] = 0;
    return i;
}

/* shell32: DragQueryFile over a DROPFILES block {pFiles, pt, fNC, fWide}; index 0xFFFFFFFF gives the count. */
U DragQueryFileW(P hdrop, U index, W *buf, U max)
{
    if (!cs || !hdrop) return 0;
    const unsigned char *d = (const unsigned char *)hdrop, *p = d + *(const U *)d;
    I wide = *(const I *)(d + 16);
    U count = 0;
    for (;;) {
        int n = 0;
        if (wide) while (((const W *)p)[n]) n++; else while (p[n]) n++;
        if (!n) break;
        if (count == index) {
            if (!buf) return n;
            return wide ? copy_out((const W *)p, n, buf, max) : copy_a(p, buf, max);
        }
        count++;
        p += (n + 1) * (wide ? 2 : 1);
    }
    return index == 0xFFFFFFFF ? count : 0;
}

/* shlwapi: STRRET {uType; union at 8: pOleStr, uOffset, cStr[260]}. The STRRET_WSTR string is not freed: Mono's
   Marshal.StructureToPtr points it into the managed string. */
I StrRetToBufW(P sr, P pidl, W *buf, U max)
{
    if (!cs || !sr || !buf || !max) return E_FAIL;
    U type = *(const U *)sr;
    if (type == 0) {
        W *s = *(W **)(sr + 8);
        if (!s) { buf[0] = 0; return E_FAIL; }
        copy_out(s, wlen(s), buf, max);
        return 0;
    }
    copy_a(type == 1 ? (const unsigned char *)pidl + *(const U *)(sr + 8) : (const unsigned char *)(sr + 8), buf, max);
    return 0;
}

/* Forwarded to the C# part; before install each gives its Windows failure value. */
P SendMessageW(P h, U msg, P w, P l) FWD(0, h, msg, w, l)
I PostMessageW(P h, U msg, P w, P l) FWD(0, h, msg, w, l)
P SetParent(P child, P parent) FWD(0, child, parent)
I SetWindowPos(P h, int64_t after, I x, I y, I cx, I cy, U flags) FWD(0, h, after, x, y, cx, cy, flags)
I GetWindowLongW(P h, I index) FWD(0, h, index)
I SetWindowLongW(P h, I index, I value) FWD(0, h, index, value)
I GetClientRect(P h, P rect) FWD(0, h, rect)
I GetClassNameW(P h, W *buf, I max) FWD(0, h, (P)buf, max)
I EnumWindows(P proc, P l) FWD(0, proc, l)
I EnumChildWindows(P parent, P proc, P l) FWD(0, parent, proc, l)
P CreateMenu(void) FWD(0, 0)
P CreatePopupMenu(void) FWD(0, 0)
I DestroyMenu(P m) FWD(0, m)
I InsertMenuW(P m, U pos, U flags, P id, const W *text) FWD(0, m, pos, flags, id, (P)text)
I InsertMenuItemW(P m, U item, I byPos, P mii) FWD(0, m, item, byPos, mii)
I GetMenuItemInfoW(P m, U item, I byPos, P mii) FWD(0, m, item, byPos, mii)
I SetMenuDefaultItem(P m, U item, U byPos) FWD(0, m, item, byPos)
I SetMenuItemBitmaps(P m, U pos, U flags, P unchecked, P checked) FWD(0, m, pos, flags, unchecked, checked)
I TrackPopupMenuEx(P m, U flags, I x, I y, P h, P tpm) FWD(0, m, flags, x, y, h, tpm)
I SHGetSpecialFolderLocation(P h, I csidl, P *pidl) FWD(E_FAIL, h, csidl, (P)pidl)
I SHGetDesktopFolder(P *folder) FWD(E_FAIL, (P)folder)
I SHGetPathFromIDListW(P pidl, W *path) FWD(0, pidl, (P)path)
void SHChangeNotify(I event, U flags, P item1, P item2) { P a[] = {event, flags, item1, item2}; if (cs) cs(__func__, a); }
U SHChangeNotifyRegister(P h, I sources, I events, U msg, I n, P entries) FWD(0, h, sources, events, msg, n, entries)
I SHChangeNotifyDeregister(U id) FWD(0, id)
P ShellExecuteW(P h, const W *verb, const W *file, const W *params, const W *dir, I show) FWD(0, h, (P)verb, (P)file, (P)params, (P)dir, show)
I ShellExecuteExW(P info) FWD(0, info)
I OleInitialize(P reserved) FWD(E_FAIL, reserved)
I OleSetClipboard(P data) FWD(E_FAIL, data)
I OleGetClipboard(P *data) FWD(E_FAIL, (P)data)
I RegisterDragDrop(P h, P target) FWD(E_FAIL, h, target)
I RevokeDragDrop(P h) FWD(E_FAIL, h)
I DoDragDrop(P data, P source, U ok, U *effect) FWD(E_FAIL, data, source, ok, (P)effect)
