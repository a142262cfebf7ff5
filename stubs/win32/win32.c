/*
 * win32.c - a stand-in for the Win32 entries of user32, gdi32, wtsapi32, advapi32 and kernel32
 * that EvneVia calls when it runs under Mono on Linux. This is NOT Windows: there are no Win32
 * windows, desktops, sessions or tokens here. Each entry does the least that lets the C# callers
 * run, and makes what they do visible through files in $EVNEVIA_STANDIN_DIR.
 *
 * Build (64-bit only; handles are pointers, BOOL is int):
 *   gcc -shared -fPIC -O2 -o libwin32standin.so stubs/win32/win32.c -lX11 -lXss -ldl
 * (needs libx11-dev and libxss-dev; libgdiplus is opened at run time). Mono reaches it through
 * <dllmap> lines in EvneVia.exe.config, with the .so beside EvneVia.exe.
 *
 * Settings, read from the environment at each call:
 *   EVNEVIA_STANDIN_DIR      where state and output go; default /tmp/evnevia-standins (created)
 *   EVNEVIA_CONSOLE_SESSION  id of the active console session; default 1
 *   EVNEVIA_SESSION_LOCKED   "1" means the console session is locked
 *
 * Files written in $EVNEVIA_STANDIN_DIR:
 *   overlay.png            last frame passed to UpdateLayeredWindow (replaced atomically)
 *   lockworkstation.log    one line per LockWorkStation call
 *   createprocess.log      one line per CreateProcessAsUserW call
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef uint32_t DWORD;

extern char **environ;

/* ---- settings and small helpers ---------------------------------------------------------- */

static const char *standin_dir(void)
{
	const char *d = getenv("EVNEVIA_STANDIN_DIR");
	return d && *d ? d : "/tmp/evnevia-standins";
}

/* Creates the state folder and its parents when missing. Returns 0 on success. */
static int make_dir(const char *dir)
{
	char path[4096];
	if (snprintf(path, sizeof path, "%s", dir) >= (int)sizeof path)
		return -1;
	for (char *p = path + 1; *p; p++) {
		if (*p != '/')
			continue;
		*p = '\0';
		if (mkdir(path, 0777) != 0 && errno != EEXIST)
			return -1;
		*p = '/';
	}
	return mkdir(path, 0777) != 0 && errno != EEXIST ? -1 : 0;
}

static DWORD console_session(void)
{
	const char *s = getenv("EVNEVIA_CONSOLE_SESSION");
	char *end;
	long v;
	if (!s || !*s)
		return 1;
	v = strtol(s, &end, 0);
	return *end ? 1 : (DWORD)v; /* "-1" gives 0xFFFFFFFF, Windows' "no console session" */
}

static int session_locked(void)
{
	const char *s = getenv("EVNEVIA_SESSION_LOCKED");
	return s && strcmp(s, "1") == 0;
}

/* Writes "YYYY-MM-DDTHH:MM:SS.mmmZ" into buf. */
static void iso_time(char *buf, size_t len)
{
	struct timespec ts;
	struct tm tm;
	char sec[32];
	clock_gettime(CLOCK_REALTIME, &ts);
	gmtime_r(&ts.tv_sec, &tm);
	strftime(sec, sizeof sec, "%Y-%m-%dT%H:%M:%S", &tm);
	snprintf(buf, len, "%s.%03dZ", sec, (int)(ts.tv_nsec / 1000000));
}

/* Appends "<time> <text>\n" to a file in the state folder with a single write, so lines from
 * several processes do not interleave. */
static void append_log(const char *file, const char *text)
{
	char path[4096], stamp[40];
	char *line;
	int fd, n;
	const char *dir = standin_dir();
	if (make_dir(dir) != 0)
		return;
	snprintf(path, sizeof path, "%s/%s", dir, file);
	iso_time(stamp, sizeof stamp);
	n = asprintf(&line, "%s %s\n", stamp, text);
	if (n < 0)
		return;
	fd = open(path, O_WRONLY | O_CREAT | O_APPEND | O_CLOEXEC, 0666);
	if (fd >= 0) {
		if (write(fd, line, n) != n) { /* nothing more to do */ }
		close(fd);
	}
	free(line);
}

/* UTF-16 (possibly NULL) to a new UTF-8 string; unpaired surrogates become U+FFFD. */
static char *utf8_from_wide(const WCHAR *w)
{
	size_t n = 0, o = 0;
	char *s;
	if (!w)
		return strdup("");
	while (w[n])
		n++;
	s = malloc(n * 3 + 1);
	if (!s)
		return NULL;
	for (size_t i = 0; i < n; i++) {
		uint32_t c = w[i];
		if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] <= 0xDFFF)
			c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
		else if (c >= 0xD800 && c <= 0xDFFF)
			c = 0xFFFD;
		if (c < 0x80) {
			s[o++] = (char)c;
		} else if (c < 0x800) {
			s[o++] = (char)(0xC0 | c >> 6);
			s[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			s[o++] = (char)(0xE0 | c >> 12);
			s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			s[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			s[o++] = (char)(0xF0 | c >> 18);
			s[o++] = (char)(0x80 | (c >> 12 & 0x3F));
			s[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			s[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	s[o] = '\0';
	return s;
}

/* UTF-8 to a new NUL-terminated UTF-16 string; bad bytes become U+FFFD. */
static WCHAR *wide_from_utf8(const char *s)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t o = 0;
	WCHAR *w = malloc((strlen(s) + 1) * sizeof(WCHAR));
	if (!w)
		return NULL;
	while (*p) {
		uint32_t c = *p++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (c >= 0x80 && c < 0xC0)
			more = -1;
		c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
		for (int k = 0; k < more; k++) {
			if ((*p & 0xC0) != 0x80) {
				more = -1;
				break;
			}
			c = c << 6 | (*p++ & 0x3F);
		}
		if (more < 0 || c > 0x10FFFF)
			c = 0xFFFD;
		if (c >= 0x10000) {
			w[o++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
			w[o++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
		} else {
			w[o++] = (WCHAR)c;
		}
	}
	w[o] = 0;
	return w;
}

/* ---- objects this library hands out ------------------------------------------------------- */

/* Device contexts and tokens are struct obj pointers given out as handles. Bitmaps are libgdiplus
 * GpBitmap pointers (what Mono's Bitmap.GetHbitmap returns) and are tracked by that pointer once
 * SelectObject has seen them, so DeleteObject can dispose them. */
enum kind { K_DC = 1, K_BITMAP, K_TOKEN };

struct obj {
	struct obj *next;
	enum kind kind;
	void *ptr; /* K_DC: selected bitmap; K_BITMAP: the GpBitmap */
	int n;     /* K_BITMAP: number of DCs it is selected into; K_TOKEN: session id */
};

static struct obj *objects;
static pthread_mutex_t objects_lock = PTHREAD_MUTEX_INITIALIZER;

/* Callers hold objects_lock. */
static struct obj *find(enum kind kind, const void *handle)
{
	for (struct obj *o = objects; o; o = o->next)
		if (o->kind == kind && (kind == K_BITMAP ? o->ptr == handle : o == handle))
			return o;
	return NULL;
}

static struct obj *add(enum kind kind, void *ptr, int n)
{
	struct obj *o = calloc(1, sizeof *o);
	if (!o)
		return NULL;
	o->kind = kind;
	o->ptr = ptr;
	o->n = n;
	o->next = objects;
	objects = o;
	return o;
}

static void drop(struct obj *gone)
{
	for (struct obj **p = &objects; *p; p = &(*p)->next)
		if (*p == gone) {
			*p = gone->next;
			free(gone);
			return;
		}
}

/* Fixed handles for things that need no state. */
static char screen_dc, input_desktop, process_handle, thread_handle;

/* ---- libgdiplus, loaded on first use ------------------------------------------------------ */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CLSID;
typedef struct { int x, y, width, height; } GpRect;
/* libgdiplus's BitmapData is its larger internal ActiveBitmap, which LockBits fills in full;
 * only the leading Win32 fields are read here, the rest is room. */
typedef struct {
	uint32_t width, height;
	int stride, format;
	void *scan0;
	uintptr_t reserved;
	unsigned char more[256];
} BitmapData;

#define GDIP_32BPP_ARGB  0x0026200A
#define GDIP_32BPP_PARGB 0x000E200B
#define GDIP_LOCK_READ 1

static struct {
	int (*save)(void *image, const WCHAR *file, const CLSID *encoder, const void *params);
	int (*dispose)(void *image);
	int (*format)(void *image, int *format);
	int (*width)(void *image, uint32_t *width);
	int (*height)(void *image, uint32_t *height);
	int (*lock)(void *bitmap, const GpRect *rect, int flags, int format, BitmapData *data);
	int (*unlock)(void *bitmap, BitmapData *data);
	int (*from_scan0)(int width, int height, int stride, int format, void *scan0, void **bitmap);
} gdip;
static int gdip_ok;

static void open_gdiplus(void)
{
	void *lib = dlopen("libgdiplus.so.0", RTLD_NOW);
	if (!lib)
		return;
	*(void **)&gdip.save = dlsym(lib, "GdipSaveImageToFile");
	*(void **)&gdip.dispose = dlsym(lib, "GdipDisposeImage");
	*(void **)&gdip.format = dlsym(lib, "GdipGetImagePixelFormat");
	*(void **)&gdip.width = dlsym(lib, "GdipGetImageWidth");
	*(void **)&gdip.height = dlsym(lib, "GdipGetImageHeight");
	*(void **)&gdip.lock = dlsym(lib, "GdipBitmapLockBits");
	*(void **)&gdip.unlock = dlsym(lib, "GdipBitmapUnlockBits");
	*(void **)&gdip.from_scan0 = dlsym(lib, "GdipCreateBitmapFromScan0");
	gdip_ok = gdip.save && gdip.dispose && gdip.format && gdip.width && gdip.height
		&& gdip.lock && gdip.unlock && gdip.from_scan0;
}

/* Mono's System.Drawing has normally loaded libgdiplus and called GdiplusStartup already, so
 * dlopen only finds the copy in use. */
static int load_gdiplus(void)
{
	static pthread_once_t once = PTHREAD_ONCE_INIT;
	pthread_once(&once, open_gdiplus);
	return gdip_ok;
}

/* Writes a libgdiplus bitmap to a PNG file; returns a GpStatus, 0 for Ok. libgdiplus keeps
 * 32bppPArgb pixels premultiplied and its PNG encoder writes them unchanged, so such a bitmap is
 * first copied to straight 32bppArgb. */
static int save_png(void *bitmap, const WCHAR *file)
{
	static const CLSID png = { 0x557CF406, 0x1A04, 0x11D3,
		{ 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };
	uint32_t w, h;
	int format, status;
	GpRect rect;
	BitmapData data;
	unsigned char *pixels;
	void *copy;

	if ((status = gdip.format(bitmap, &format)) != 0)
		return status;
	if (format != GDIP_32BPP_PARGB)
		return gdip.save(bitmap, file, &png, NULL);
	if ((status = gdip.width(bitmap, &w)) != 0 || (status = gdip.height(bitmap, &h)) != 0)
		return status;
	if (!(pixels = malloc((size_t)w * h * 4)))
		return 3; /* OutOfMemory */
	rect = (GpRect){ 0, 0, (int)w, (int)h };
	memset(&data, 0, sizeof data);
	if ((status = gdip.lock(bitmap, &rect, GDIP_LOCK_READ, GDIP_32BPP_PARGB, &data)) != 0) {
		free(pixels);
		return status;
	}
	for (uint32_t y = 0; y < h; y++) {
		const unsigned char *s = (const unsigned char *)data.scan0 + (size_t)y * data.stride;
		unsigned char *d = pixels + (size_t)y * w * 4;
		for (uint32_t x = 0; x < w * 4; x += 4) {
			unsigned a = s[x + 3];
			for (int c = 0; c < 3; c++) {
				unsigned v = a ? (s[x + c] * 255u + a / 2) / a : 0;
				d[x + c] = (unsigned char)(v > 255 ? 255 : v);
			}
			d[x + 3] = (unsigned char)a;
		}
	}
	gdip.unlock(bitmap, &data);
	status = gdip.from_scan0((int)w, (int)h, (int)w * 4, GDIP_32BPP_ARGB, pixels, &copy);
	if (status == 0) {
		status = gdip.save(copy, file, &png, NULL);
		gdip.dispose(copy);
	}
	free(pixels);
	return status;
}

/* ---- user32 ------------------------------------------------------------------------------- */

typedef struct { DWORD cbSize; DWORD dwTime; } LASTINPUTINFO;

static Display *display;
static pthread_mutex_t display_lock = PTHREAD_MUTEX_INITIALIZER;

/* dwTime is in the clock of Mono's Environment.TickCount, which on Linux is
 * CLOCK_MONOTONIC_COARSE in milliseconds, so (uint)Environment.TickCount - dwTime is the idle
 * time the X server reports. It changes only when that idle time starts again, as Windows' last
 * input time does; the two clocks' rounding would otherwise move it by a few ms on every call. */
static DWORD last_input;
static unsigned long last_idle;

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
	XScreenSaverInfo *ss;
	struct timespec now;
	int event, error;
	BOOL ok = 0;
	if (!info || info->cbSize < sizeof *info)
		return 0;
	pthread_mutex_lock(&display_lock);
	if (!display) {
		display = XOpenDisplay(NULL);
		if (display && !XScreenSaverQueryExtension(display, &event, &error)) {
			XCloseDisplay(display);
			display = NULL;
		}
	}
	if (display && (ss = XScreenSaverAllocInfo()) != NULL) {
		if (XScreenSaverQueryInfo(display, DefaultRootWindow(display), ss)) {
			clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
			uint64_t ms = (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
			if (!last_input || ss->idle < last_idle)
				last_input = (DWORD)(ms - ss->idle);
			last_idle = ss->idle;
			info->dwTime = last_input;
			ok = 1;
		}
		XFree(ss);
	}
	pthread_mutex_unlock(&display_lock);
	return ok;
}

void *GetForegroundWindow(void)
{
	return NULL;
}

BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, DWORD flags)
{
	(void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
	return 1;
}

void *GetDC(void *hwnd)
{
	(void)hwnd;
	return &screen_dc;
}

int ReleaseDC(void *hwnd, void *hdc)
{
	(void)hwnd; (void)hdc;
	return 1;
}

/* Saves the bitmap selected into hdcSrc as overlay.png. The position, size, colour key and blend
 * arguments are ignored; the whole bitmap is written, with its alpha. */
BOOL UpdateLayeredWindow(void *hwnd, void *hdcDst, void *pptDst, void *psize, void *hdcSrc,
	void *pptSrc, int crKey, void *pblend, DWORD flags)
{
	char tmp[4096], dst[4096];
	const char *dir = standin_dir();
	WCHAR *wtmp;
	struct obj *dc;
	void *bitmap = NULL;
	int status = -1;
	(void)hwnd; (void)hdcDst; (void)pptDst; (void)psize; (void)pptSrc; (void)crKey;
	(void)pblend; (void)flags;

	pthread_mutex_lock(&objects_lock);
	if ((dc = find(K_DC, hdcSrc)) != NULL)
		bitmap = dc->ptr;
	pthread_mutex_unlock(&objects_lock);
	if (!bitmap || !load_gdiplus() || make_dir(dir) != 0)
		return 0;

	snprintf(tmp, sizeof tmp, "%s/.overlay.png.%d.%lx.tmp", dir, (int)getpid(),
		(unsigned long)pthread_self());
	snprintf(dst, sizeof dst, "%s/overlay.png", dir);
	if ((wtmp = wide_from_utf8(tmp)) != NULL) {
		status = save_png(bitmap, wtmp);
		free(wtmp);
	}
	if (status != 0 || rename(tmp, dst) != 0) {
		unlink(tmp);
		return 0;
	}
	return 1;
}

void *OpenInputDesktop(DWORD flags, BOOL inherit, DWORD access)
{
	(void)flags; (void)inherit; (void)access;
	return &input_desktop;
}

BOOL CloseDesktop(void *desktop)
{
	(void)desktop;
	return 1;
}

/* Only UOI_NAME (2) is answered: "Winlogon" while the session is locked, else "Default". len and
 * *needed are in bytes, as in Win32. Mono looks up the W name first for CharSet.Unicode. */
BOOL GetUserObjectInformationW(void *handle, int index, WCHAR *buf, DWORD len, DWORD *needed)
{
	const char *name = session_locked() ? "Winlogon" : "Default";
	DWORD n = (DWORD)strlen(name), bytes = (n + 1) * sizeof(WCHAR);
	if (!handle || index != 2)
		return 0;
	if (needed)
		*needed = bytes;
	if (!buf || len < bytes)
		return 0;
	for (DWORD i = 0; i <= n; i++)
		buf[i] = (WCHAR)(unsigned char)name[i];
	return 1;
}

BOOL LockWorkStation(void)
{
	append_log("lockworkstation.log", "LockWorkStation");
	return 1;
}

/* ---- gdi32 -------------------------------------------------------------------------------- */

void *CreateCompatibleDC(void *hdc)
{
	struct obj *dc;
	(void)hdc;
	pthread_mutex_lock(&objects_lock);
	dc = add(K_DC, NULL, 0);
	pthread_mutex_unlock(&objects_lock);
	return dc;
}

/* Deselects whatever the DC still holds; the bitmap itself lives until DeleteObject. */
BOOL DeleteDC(void *hdc)
{
	struct obj *dc, *bm;
	BOOL ok = 0;
	pthread_mutex_lock(&objects_lock);
	if ((dc = find(K_DC, hdc)) != NULL) {
		if ((bm = find(K_BITMAP, dc->ptr)) != NULL)
			bm->n--;
		drop(dc);
		ok = 1;
	}
	pthread_mutex_unlock(&objects_lock);
	return ok;
}

/* Selects obj (taken to be a bitmap) into a DC made by CreateCompatibleDC and returns the one
 * selected before, NULL at first. */
void *SelectObject(void *hdc, void *obj)
{
	struct obj *dc, *bm;
	void *old = NULL;
	pthread_mutex_lock(&objects_lock);
	if ((dc = find(K_DC, hdc)) != NULL) {
		old = dc->ptr;
		if ((bm = find(K_BITMAP, old)) != NULL)
			bm->n--;
		if (obj && (bm = find(K_BITMAP, obj)) == NULL)
			bm = add(K_BITMAP, obj, 0);
		if (obj && bm)
			bm->n++;
		dc->ptr = obj;
	}
	pthread_mutex_unlock(&objects_lock);
	return old;
}

/* Disposes a bitmap seen by SelectObject. Like Win32, fails while it is still selected into a
 * DC. Other objects are not ours to free and are only reported deleted. */
BOOL DeleteObject(void *obj)
{
	struct obj *bm;
	void *image = NULL;
	pthread_mutex_lock(&objects_lock);
	if ((bm = find(K_BITMAP, obj)) != NULL) {
		if (bm->n > 0) {
			pthread_mutex_unlock(&objects_lock);
			return 0;
		}
		image = bm->ptr;
		drop(bm);
	}
	pthread_mutex_unlock(&objects_lock);
	if (image && load_gdiplus())
		gdip.dispose(image);
	return 1;
}

/* ---- wtsapi32 ----------------------------------------------------------------------------- */

/* Info class 25 (WTSSessionInfoEx) gives a WTSINFOEX: Level 1 at offset 0, then the level-1 data
 * at offset 8 with SessionId at 8 and SessionFlags at 16 (0 locked, 1 unlocked). */
BOOL WTSQuerySessionInformation(void *server, DWORD session, int info_class, void **buffer,
	DWORD *bytes)
{
	unsigned char *p;
	int32_t flags;
	(void)server;
	if (buffer)
		*buffer = NULL;
	if (bytes)
		*bytes = 0;
	if (info_class != 25 || !buffer || !bytes || !(p = calloc(1, 256)))
		return 0;
	flags = session == console_session() && session_locked() ? 0 : 1;
	*(DWORD *)(p + 0) = 1;
	*(DWORD *)(p + 8) = session;
	*(int32_t *)(p + 16) = flags;
	*buffer = p;
	*bytes = 256;
	return 1;
}

void WTSFreeMemory(void *memory)
{
	free(memory);
}

/* ---- kernel32 ----------------------------------------------------------------------------- */

DWORD WTSGetActiveConsoleSessionId(void)
{
	return console_session();
}

/* Forgets a token made here; everything else is a fake handle with nothing to close. */
BOOL CloseHandle(void *handle)
{
	struct obj *t;
	pthread_mutex_lock(&objects_lock);
	if ((t = find(K_TOKEN, handle)) != NULL)
		drop(t);
	pthread_mutex_unlock(&objects_lock);
	return 1;
}

/* ---- advapi32 ----------------------------------------------------------------------------- */

static BOOL new_token(void **token, int session)
{
	struct obj *t;
	if (!token)
		return 0;
	pthread_mutex_lock(&objects_lock);
	t = add(K_TOKEN, NULL, session);
	pthread_mutex_unlock(&objects_lock);
	*token = t;
	return t != NULL;
}

static int token_session(void *token)
{
	struct obj *t;
	int session = -1;
	pthread_mutex_lock(&objects_lock);
	if ((t = find(K_TOKEN, token)) != NULL)
		session = t->n;
	pthread_mutex_unlock(&objects_lock);
	return session;
}

BOOL OpenProcessToken(void *process, DWORD access, void **token)
{
	(void)process; (void)access;
	return new_token(token, -1);
}

BOOL DuplicateTokenEx(void *token, DWORD access, void *attrs, int level, int type,
	void **new)
{
	(void)access; (void)attrs; (void)level; (void)type;
	return new_token(new, token_session(token));
}

/* Records the session id of TokenSessionId (12); other classes are accepted and ignored. */
BOOL SetTokenInformation(void *token, int info_class, void *info, DWORD len)
{
	struct obj *t;
	BOOL ok = 0;
	pthread_mutex_lock(&objects_lock);
	if ((t = find(K_TOKEN, token)) != NULL) {
		if (info_class == 12 && info && len >= sizeof(DWORD))
			t->n = *(int32_t *)info;
		ok = 1;
	}
	pthread_mutex_unlock(&objects_lock);
	return ok;
}

typedef struct {
	DWORD cb;
	WCHAR *lpReserved, *lpDesktop, *lpTitle;
	DWORD dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
	uint16_t wShowWindow, cbReserved2;
	unsigned char *lpReserved2;
	void *hStdInput, *hStdOutput, *hStdError;
} STARTUPINFOW;

typedef struct {
	void *hProcess, *hThread;
	DWORD dwProcessId, dwThreadId;
} PROCESS_INFORMATION;

/* Splits a command line as Windows does: whitespace separates, double quotes group, and
 * backslashes are literal except right before a double quote, where 2n+1 of them give n and a
 * literal quote, and 2n give n and a grouping quote. The program name (first token) takes
 * backslashes literally. Returns a NULL-terminated array of strings, or NULL. */
static char **split_command_line(const char *s)
{
	size_t cap = 8, argc = 0;
	char **argv = calloc(cap, sizeof *argv);
	char *buf = malloc(strlen(s) + 1);
	if (!argv || !buf)
		goto fail;
	while (*s) {
		size_t o = 0;
		int quoted = 0;
		while (*s == ' ' || *s == '\t')
			s++;
		if (!*s)
			break;
		while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
			if (*s == '\\' && argc > 0) {
				size_t n = 0;
				while (s[n] == '\\')
					n++;
				if (s[n] == '"') {
					memset(buf + o, '\\', n / 2);
					o += n / 2;
					s += n;
					if (n % 2) {
						buf[o++] = '"';
						s++;
					}
				} else {
					memset(buf + o, '\\', n);
					o += n;
					s += n;
				}
			} else if (*s == '"') {
				if (quoted && s[1] == '"' && argc > 0) {
					buf[o++] = '"';
					s += 2;
				} else {
					quoted = !quoted;
					s++;
				}
			} else {
				buf[o++] = *s++;
			}
		}
		if (argc + 2 > cap) {
			char **more = realloc(argv, (cap *= 2) * sizeof *argv);
			if (!more)
				goto fail;
			argv = more;
		}
		if (!(argv[argc++] = strndup(buf, o)))
			goto fail;
		argv[argc] = NULL;
	}
	free(buf);
	if (argc == 0) {
		free(argv);
		return NULL;
	}
	return argv;
fail:
	for (size_t i = 0; argv && i < argc; i++)
		free(argv[i]);
	free(argv);
	free(buf);
	return NULL;
}

/* True for a file the kernel runs itself: executable, and an ELF binary or a #! script. */
static int runs_natively(const char *path)
{
	char head[4] = { 0 };
	int fd;
	ssize_t n;
	if (!strchr(path, '/') || access(path, X_OK) != 0)
		return 0;
	if ((fd = open(path, O_RDONLY | O_CLOEXEC)) < 0)
		return 0;
	n = read(fd, head, sizeof head);
	close(fd);
	return (n >= 4 && memcmp(head, "\177ELF", 4) == 0) || (n >= 2 && memcmp(head, "#!", 2) == 0);
}

static int ends_with_exe(const char *s)
{
	size_t n = strlen(s);
	return n >= 4 && strcasecmp(s + n - 4, ".exe") == 0;
}

/* Reaps the child, so that once it ends it no longer shows as running (Mono's Process class
 * treats a zombie as alive). */
static void *reap(void *arg)
{
	pid_t pid = (pid_t)(intptr_t)arg;
	while (waitpid(pid, NULL, 0) < 0 && errno == EINTR)
		;
	return NULL;
}

/* Starts the command line for real with posix_spawnp, inheriting this process's environment. A
 * .exe that Linux cannot run itself is run as "mono <exe> <args...>". lpApplicationName, when
 * given, names the program in place of the first token. Environment blocks, creation flags and
 * handle inheritance are ignored. */
BOOL CreateProcessAsUserW(void *token, const WCHAR *app, WCHAR *cmdline, void *pattrs,
	void *tattrs, BOOL inherit, DWORD flags, void *env, const WCHAR *cwd, STARTUPINFOW *si,
	PROCESS_INFORMATION *pi)
{
	char *line = NULL, *prog = NULL, *dir = NULL, *desktop = NULL, *text = NULL, *full = NULL;
	char **args = NULL, **argv = NULL;
	size_t argc = 0;
	posix_spawn_file_actions_t actions;
	posix_spawnattr_t attrs;
	sigset_t signals;
	pid_t pid = 0;
	int rc = -1;
	pthread_t reaper;
	(void)pattrs; (void)tattrs; (void)inherit; (void)flags; (void)env;

	prog = app ? utf8_from_wide(app) : NULL;
	if (cmdline)
		line = utf8_from_wide(cmdline);
	else if (prog && asprintf(&line, "\"%s\"", prog) < 0)
		line = NULL;
	dir = cwd ? utf8_from_wide(cwd) : NULL;
	desktop = utf8_from_wide(si && si->cb >= sizeof *si ? si->lpDesktop : NULL);
	if (!pi || !line || !desktop || (app && !prog) || (cwd && !dir))
		goto done;
	if (!(args = split_command_line(line)))
		goto done;
	while (args[argc])
		argc++;
	if (!(argv = calloc(argc + 2, sizeof *argv)))
		goto done;

	/* argv for the new process: [mono] program args[1..]. A relative path is taken from this
	 * process's folder, as Windows does, even when the child starts in another one. */
	{
		const char *program = prog ? prog : args[0];
		size_t a = 0;
		if (dir && program[0] != '/' && strchr(program, '/') && (full = realpath(program, NULL)))
			program = full;
		if (ends_with_exe(program) && !runs_natively(program)) {
			if (access(program, R_OK) != 0) { /* fail here, as Windows would, not in mono */
				rc = errno;
				goto done;
			}
			argv[a++] = "mono";
		}
		argv[a++] = (char *)program;
		for (size_t i = 1; i < argc; i++)
			argv[a++] = args[i];
		argv[a] = NULL;
	}

	posix_spawn_file_actions_init(&actions);
	posix_spawnattr_init(&attrs);
	sigemptyset(&signals);
	posix_spawnattr_setsigmask(&attrs, &signals);
	sigfillset(&signals);
	posix_spawnattr_setsigdefault(&attrs, &signals);
	posix_spawnattr_setflags(&attrs, POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF);
	if (dir && *dir)
		posix_spawn_file_actions_addchdir_np(&actions, dir);
	rc = posix_spawnp(&pid, argv[0], &actions, &attrs, argv, environ);
	posix_spawn_file_actions_destroy(&actions);
	posix_spawnattr_destroy(&attrs);
	if (rc != 0)
		goto done;

	if (pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid) == 0)
		pthread_detach(reaper);
	pi->hProcess = &process_handle;
	pi->hThread = &thread_handle;
	pi->dwProcessId = (DWORD)pid;
	pi->dwThreadId = (DWORD)pid;

done:
	if (line && desktop && asprintf(&text, "CreateProcessAsUser session=%d desktop=%s %s%s%s",
			token_session(token), desktop, line, rc == 0 ? "" : " -> failed: ",
			rc == 0 ? "" : strerror(rc > 0 ? rc : EINVAL)) >= 0) {
		append_log("createprocess.log", text);
		free(text);
	}
	for (size_t i = 0; args && i < argc; i++)
		free(args[i]);
	free(args);
	free(argv);
	free(line);
	free(prog);
	free(dir);
	free(desktop);
	free(full);
	errno = rc > 0 ? rc : rc < 0 ? EINVAL : 0; /* what Marshal.GetLastWin32Error reports */
	return rc == 0;
}
