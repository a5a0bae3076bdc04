/*
 * Stand-in for the C runtime, C++ runtime, Win32, OLE, MFC and ATL functions that the main
 * program's managed glue (parts 003, 005, 028, 030, 034) reaches through the lost native program.
 * Everything here does its real work on this machine (memory, strings, time, files, critical
 * sections, INI files, character conversion); window and message functions of Win32, which have no
 * window system here, answer as a window-less program does. malloc, free, memmove, strchr, strrchr
 * and abort are the C library's own, found through this library.
 */
#include <errno.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

/* ---- memory ---------------------------------------------------------------------------- */
void *new(uint64_t size) { return malloc(size ? size : 1); }
void delete(void *p, uint64_t size) { (void)size; free(p); }
void DeleteArray(void *p, uint64_t size) { (void)size; free(p); }
void *AllocateMemory(uint64_t size) { return malloc(size ? size : 1); }
void FreeMemory(void *p) { free(p); }
void *AllocateElements(uint64_t count, uint64_t size, int try_aligned) { (void)try_aligned; return malloc((count * size) != 0 ? count * size : 1); }
void DeallocateElements(void *p, uint64_t count, uint64_t size) { (void)count; (void)size; free(p); }
/* 034 names the same allocator and deallocator dxb and dxc. */
void *dxb(uint64_t count, uint64_t size, int try_aligned) { return AllocateElements(count, size, try_aligned); }
void dxc(void *p, uint64_t count, uint64_t size) { DeallocateElements(p, count, size); }

/* ---- safe string functions (errno_t results: 0, EINVAL 22, ERANGE 34) --------------------- */
#define TRUNCATE ((uint64_t)-1)
int strncpy_s(char *dest, uint64_t size, const char *src, uint64_t count)
{
	if (!dest || size == 0) return 22;
	if (!src) { dest[0] = 0; return 22; }
	uint64_t n = strnlen(src, count == TRUNCATE ? size - 1 : count);
	if (n >= size) {
		if (count == TRUNCATE) { memcpy(dest, src, size - 1); dest[size - 1] = 0; return 80; }
		dest[0] = 0; return 34;
	}
	memcpy(dest, src, n); dest[n] = 0; return 0;
}
int strcpy_s(char *dest, uint64_t size, const char *src)
{
	if (!dest || size == 0) return 22;
	if (!src) { dest[0] = 0; return 22; }
	uint64_t n = strlen(src);
	if (n >= size) { dest[0] = 0; return 34; }
	memcpy(dest, src, n + 1); return 0;
}
int strncat_s(char *dest, uint64_t size, const char *src, uint64_t count)
{
	if (!dest || size == 0) return 22;
	uint64_t len = strnlen(dest, size);
	if (len == size) return 22;
	return strncpy_s(dest + len, size - len, src, count);
}
int memcpy_s(void *dest, uint64_t size, const void *src, uint64_t count)
{
	if (count == 0) return 0;
	if (!dest) return 22;
	if (!src || count > size) { memset(dest, 0, size); return src ? 34 : 22; }
	memcpy(dest, src, count); return 0;
}
int _splitpath_s(const char *path, char *drive, uint64_t dsz, char *dir, uint64_t dirsz, char *name, uint64_t nsz, char *ext, uint64_t esz)
{
	if (!path) return 22;
	const char *p = path, *d = "";
	char drv[3] = "";
	if (path[0] && path[1] == ':') { drv[0] = path[0]; drv[1] = ':'; p = path + 2; }
	const char *slash = NULL, *dot = NULL;
	for (const char *c = p; *c; c++) {
		if (*c == '/' || *c == '\\') { slash = c; dot = NULL; }
		else if (*c == '.') dot = c;
	}
	const char *base = slash ? slash + 1 : p;
	const char *end = p + strlen(p);
	if (!dot) dot = end;
	(void)d;
	if (drive && strncpy_s(drive, dsz, drv, TRUNCATE) != 0 && dsz < 3) return 34;
	if (dir) strncpy_s(dir, dirsz, p, (uint64_t)(base - p));
	if (name) strncpy_s(name, nsz, base, (uint64_t)(dot - base));
	if (ext) strncpy_s(ext, esz, dot, (uint64_t)(end - dot));
	return 0;
}

/* ---- time (the runtime's tm has nine ints) ------------------------------------------------ */
typedef struct { int sec, min, hour, mday, mon, year, wday, yday, isdst; } mstm;
static void to_ms(const struct tm *t, mstm *m) { m->sec = t->tm_sec; m->min = t->tm_min; m->hour = t->tm_hour; m->mday = t->tm_mday; m->mon = t->tm_mon; m->year = t->tm_year; m->wday = t->tm_wday; m->yday = t->tm_yday; m->isdst = t->tm_isdst; }
static void from_ms(const mstm *m, struct tm *t) { memset(t, 0, sizeof *t); t->tm_sec = m->sec; t->tm_min = m->min; t->tm_hour = m->hour; t->tm_mday = m->mday; t->tm_mon = m->mon; t->tm_year = m->year; t->tm_isdst = m->isdst; }
int64_t _time64(int64_t *t) { int64_t now = (int64_t)time(NULL); if (t) *t = now; return now; }
int _localtime64_s(mstm *result, const int64_t *t)
{
	if (!result || !t) return 22;
	time_t tt = (time_t)*t; struct tm tmv;
	if (!localtime_r(&tt, &tmv)) return 22;
	to_ms(&tmv, result); return 0;
}
int64_t _mktime64(mstm *m) { struct tm t; from_ms(m, &t); time_t r = mktime(&t); to_ms(&t, m); return (int64_t)r; }
int64_t _mkgmtime64(mstm *m) { struct tm t; from_ms(m, &t); time_t r = timegm(&t); to_ms(&t, m); return (int64_t)r; }
int asctime_s(char *buf, uint64_t size, const mstm *m)
{
	if (!buf || !m) return 22;
	struct tm t; char tmp[64]; from_ms(m, &t); t.tm_wday = m->wday; t.tm_yday = m->yday;
	if (!asctime_r(&t, tmp)) return 22;
	return strcpy_s(buf, size, tmp);
}
int _isnan(double d) { return isnan(d) ? 1 : 0; }
void Sleep(uint32_t ms) { usleep((useconds_t)ms * 1000); }
void terminate(void) { abort(); }

typedef struct { uint16_t year, month, dow, day, hour, minute, second, ms; } SYSTEMTIME;
int SystemTimeToOleDate(const SYSTEMTIME *st, double *date)
{
	if (!st || !date) return 0;
	struct tm t; memset(&t, 0, sizeof t);
	t.tm_year = st->year - 1900; t.tm_mon = st->month - 1; t.tm_mday = st->day;
	double days = (double)(timegm(&t) / 86400) + 25569.0; /* 1970-01-01 is OLE day 25569 */
	*date = days + (st->hour * 3600.0 + st->minute * 60.0 + st->second + st->ms / 1000.0) / 86400.0;
	return 1;
}

/* ---- Win32 helpers -------------------------------------------------------------------------- */
uint32_t GetLastError(void) { return (uint32_t)errno; }
void *EncodePointer(void *p) { return p; }
int InitializeCriticalSectionEx(void *cs, uint32_t spin, uint32_t flags)
{
	(void)spin; (void)flags;
	pthread_mutexattr_t a; pthread_mutexattr_init(&a); pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
	int r = pthread_mutex_init((pthread_mutex_t *)cs, &a); pthread_mutexattr_destroy(&a);
	return r == 0;
}
int InitCriticalSectionEx(void *cs, uint32_t spin, uint32_t flags) { return InitializeCriticalSectionEx(cs, spin, flags); }
void DeleteCriticalSection(void *cs) { pthread_mutex_destroy((pthread_mutex_t *)cs); }
int SetCurrentDirectoryA(const char *path) { return chdir(path) == 0; }
uint32_t GetCurrentDirectoryA(uint32_t size, char *buf)
{
	char tmp[4096];
	if (!getcwd(tmp, sizeof tmp)) return 0;
	uint32_t n = (uint32_t)strlen(tmp);
	if (!buf || size <= n) return n + 1;
	memcpy(buf, tmp, n + 1); return n;
}
int DeleteFileA(const char *path) { return unlink(path) == 0; }
int CreateDirectoryA(const char *path, void *sa) { (void)sa; return mkdir(path, 0777) == 0; }
uint32_t GetTempFileNameA(const char *path, const char *prefix, uint32_t unique, char *out)
{
	static uint32_t counter;
	uint32_t u = unique ? unique : ((uint32_t)getpid() + ++counter) & 0xFFFF;
	snprintf(out, 260, "%s/%.3s%04X.tmp", path, prefix ? prefix : "", u);
	if (!unique) { FILE *f = fopen(out, "wb"); if (f) fclose(f); }
	return u;
}

/* INI files, as GetPrivateProfileString reads them: [section] then key=value lines. */
static int ini_find(const char *file, const char *app, const char *key, char *out, size_t size)
{
	FILE *f = fopen(file, "r");
	if (!f) return 0;
	char line[4096]; int in = 0, found = 0;
	while (fgets(line, sizeof line, f)) {
		char *s = line; while (*s == ' ' || *s == '\t') s++;
		s[strcspn(s, "\r\n")] = 0;
		if (*s == '[') { char *e = strchr(s, ']'); if (e) *e = 0; in = strcasecmp(s + 1, app) == 0; continue; }
		char *eq = strchr(s, '=');
		if (!in || !eq) continue;
		char *k = s, *ke = eq; while (ke > k && (ke[-1] == ' ' || ke[-1] == '\t')) ke--;
		*ke = 0;
		if (strcasecmp(k, key) == 0) { strncpy_s(out, size, eq + 1, TRUNCATE); found = 1; break; }
	}
	fclose(f); return found;
}
uint32_t GetPrivateProfileStringA(const char *app, const char *key, const char *def, char *ret, uint32_t size, const char *file)
{
	if (!ret || size == 0) return 0;
	if (!app || !key || !ini_find(file, app, key, ret, size)) strncpy_s(ret, size, def ? def : "", TRUNCATE);
	return (uint32_t)strlen(ret);
}
uint32_t GetPrivateProfileIntA(const char *app, const char *key, int def, const char *file)
{
	char buf[64];
	return ini_find(file, app, key, buf, sizeof buf) ? (uint32_t)strtol(buf, NULL, 10) : (uint32_t)def;
}

/* UTF-8 (code page 65001) or the ANSI code page (3 = CP_THREAD_ACP, taken as UTF-8) to UTF-16. */
int MultiByteToWideChar(uint32_t cp, uint32_t flags, const char *str, int count, uint16_t *wide, int wcount)
{
	(void)cp; (void)flags;
	if (!str) return 0;
	const unsigned char *s = (const unsigned char *)str;
	size_t n = count < 0 ? strlen(str) + 1 : (size_t)count;
	int out = 0;
	for (size_t i = 0; i < n;) {
		uint32_t c = s[i]; int len = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
		if (len > 1) { c &= 0xFF >> (len + 1); for (int j = 1; j < len && i + j < n; j++) c = (c << 6) | (s[i + j] & 0x3F); }
		i += len;
		int units = c >= 0x10000 ? 2 : 1;
		if (wcount) {
			if (out + units > wcount) return 0;
			if (units == 2) { c -= 0x10000; wide[out] = (uint16_t)(0xD800 | (c >> 10)); wide[out + 1] = (uint16_t)(0xDC00 | (c & 0x3FF)); }
			else wide[out] = (uint16_t)c;
		}
		out += units;
	}
	return out;
}

/* There is no window system: messages go nowhere, a message box is written to the error stream
 * and answered with OK, and window classes unregister. */
int64_t SendMessageA(void *hwnd, uint32_t msg, uint64_t wp, int64_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }
int MessageBoxA(void *hwnd, const char *text, const char *caption, uint32_t type) { (void)hwnd; (void)type; fprintf(stderr, "%s: %s\n", caption ? caption : "", text ? text : ""); return 1; }
int UnregisterClassA(const char *name, void *inst) { (void)name; (void)inst; return 1; }
void RaiseException(uint32_t code, uint32_t flags, uint32_t argc, const uint64_t *args) { (void)flags; (void)argc; (void)args; fprintf(stderr, "RaiseException 0x%08X\n", code); abort(); }

/* ---- OLE: a BSTR is preceded by its 32-bit byte length ------------------------------------- */
uint32_t SysStringByteLen(const uint16_t *b) { return b ? ((const uint32_t *)b)[-1] : 0; }
uint16_t *SysAllocStringByteLen(const char *psz, uint32_t len)
{
	char *block = malloc(4 + (size_t)len + 2);
	if (!block) return NULL;
	memcpy(block, &len, 4);
	if (psz) memcpy(block + 4, psz, len); else memset(block + 4, 0, len);
	block[4 + len] = block[5 + len] = 0;
	return (uint16_t *)(block + 4);
}
int VariantCopy(void *dest, const void *src) { memmove(dest, src, 24); return 0; }

/* ---- C++ runtime ---------------------------------------------------------------------------- */
typedef struct { char *what; unsigned char do_free; } std_exception_data;
void __std_exception_destroy(std_exception_data *d) { if (d && d->do_free) free(d->what); if (d) { d->what = NULL; d->do_free = 0; } }
void __ExceptionPtrDestroy(void *p) { memset(p, 0, 16); }
void __ExceptionPtrCopy(void *dest, const void *src) { memmove(dest, src, 16); }
/* The destructor is a managed function of the caller and cannot be called from here. */
void __ehvec_dtor(void *ptr, uint64_t size, uint64_t count, void *dtor) { (void)ptr; (void)size; (void)count; (void)dtor; }
int __FrameUnwindFilter(void *ep) { (void)ep; return 0; }
void __security_init_cookie(void) { }
void _cexit(void) { fflush(NULL); }
/* Exit functions are kept by the managed modules; the native exit callbacks have nothing to run. */
void _exit_callback(void) { }
void _app_exit_callback(void) { }
int _atexit_m(void *func) { (void)func; return 0; }
static __thread int fiber_id;
void *_getFiberPtrId(void) { return &fiber_id; }

/* ---- MFC / ATL module state: one static module ------------------------------------------- */
static unsigned char module_state[264], instance_handle[4], string_manager[8];
void *AfxGetModuleState(void) { return module_state; }
void *AfxGetStaticModuleState(void) { return module_state; }
void *ConstructMaintainState(void *p, void *state) { (void)state; return p; }
void DestructMaintainState(void *p) { (void)p; }
int AfxIsModuleDll(void) { return 1; }
void *AfxGetInstanceHandleHelper(void) { return instance_handle; }
int InternalDllMain(void *inst, uint32_t reason, void *reserved) { (void)inst; (void)reason; (void)reserved; return 1; }
int RawDllMain(void *inst, uint32_t reason, void *reserved) { (void)inst; (void)reason; (void)reserved; return 1; }
void AtlComModuleTerm(void *module) { (void)module; }
void *AfxGetStringManager(void) { return string_manager; }

/* ATL/MFC strings: the object's first 8 bytes point to its NUL-terminated characters. */
void ConstructNativeString(char **s) { *s = strdup(""); }
void DestroyNativeString(char **s) { free(*s); *s = NULL; }
void hgu(char **dest, char *const *src) { *dest = strdup(*src ? *src : ""); }
int CompareNativeString(char *const *s, const char *psz) { return strcmp(*s ? *s : "", psz ? psz : "") == 0; }
const char *GetString(char *const *s) { return *s ? *s : ""; }
void ry(char **s) { (void)s; }
/* MFC CStringArray: vtable, m_pData (8), m_nSize (16), m_nMaxSize (24), m_nGrowBy (32). */
int64_t CStringArray_Add(unsigned char *arr, const char *text)
{
	char ***data = (char ***)(arr + 8); int64_t *size = (int64_t *)(arr + 16), *max = (int64_t *)(arr + 24);
	if (*size >= *max) { int64_t m = *max ? *max * 2 : 8; char **d = realloc(*data, (size_t)m * sizeof(char *)); if (!d) return -1; *data = d; *max = m; }
	(*data)[*size] = strdup(text ? text : "");
	return (*size)++;
}
