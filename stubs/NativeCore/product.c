/*
 * Stand-in for the lost native main program's own functions that its managed glue calls: the
 * acquire object, the review file, video, windows, protocol, algorithm tables, data parser and the
 * standard-library containers of its decompiled code. Each does the plainest thing that lets the
 * managed code run: the acquire object keeps its mode, the protocol is kept as the bytes last
 * loaded, and there are no windows, cameras, algorithm parameters or acquired samples here.
 */
#include <float.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* ---- the acquire object (336 bytes; the managed side allocates it) ------------------------ */
typedef struct { int32_t acquiring; int32_t video; int64_t sampling_groups; } Acquire;
Acquire *ConstructAcquire(Acquire *a) { memset(a, 0, 336); return a; }
void DeleteAcquire(Acquire *a, uint32_t flags) { if (flags & 1) free(a); }
int epn(Acquire *a) { a->acquiring = 1; return 1; }                      /* TransitionToAcquire */
void epo(Acquire *a) { a->acquiring = 0; a->sampling_groups = 0; }        /* TransitionToIdle */
void epx(Acquire *a) { (void)a; }                                         /* no scheduled logging intervals */
int epr(Acquire *a) { (void)a; return 1; }                              /* no cameras configured: nothing to reject */
void eps(Acquire *a) { a->video = 1; }                                    /* StartVideo */
void ept(Acquire *a) { a->video = 0; }                                    /* StopVideo */
int epq(Acquire *a) { return a->acquiring; }                              /* in acquire mode */
void epy(Acquire *a, const int64_t *ids, int count, int is_start)        /* UpdateGroupData */
{
	(void)ids;
	a->sampling_groups += is_start ? count : -count;
	if (a->sampling_groups < 0) a->sampling_groups = 0;
}

/* ---- review file, review mode, video, windows -------------------------------------------- */
void *hjj(void *review_file) { memset(review_file, 0, 88); return review_file; }
int REVIEW_IsOpen(void) { return 0; }
void REVIEW_Acq_FlushMarksWriter(void) { }
static int save_video;
void SetSaveVideo(int save) { save_video = save; }
void LaunchSubjectSetupWindow(int64_t subject_id) { (void)subject_id; }
void VariabilityUIImpl_SaveData(void *ui) { (void)ui; }
void SECURITY_Impersonate(void) { }
void SECURITY_RevertToSelf(void) { }
void UpdateHRVDefintions(uint64_t wparam) { (void)wparam; }
void ODBCSetExpLog(void *log) { (void)log; }
void UnlockSingleLock(void *lock) { (void)lock; }
void ReleaseModuleStatics(void) { }
void InitializeManagedRuntime(void) { }

/* ---- protocol: the bytes last loaded are what is saved ------------------------------------ */
static unsigned char *protocol; static size_t protocol_size;
static void keep_protocol(FILE *f)
{
	free(protocol); protocol = NULL; protocol_size = 0;
	unsigned char buf[4096]; size_t n;
	while ((n = fread(buf, 1, sizeof buf, f)) > 0) {
		unsigned char *p = realloc(protocol, protocol_size + n);
		if (!p) return;
		protocol = p; memcpy(protocol + protocol_size, buf, n); protocol_size += n;
	}
}
void LoadProtocolFile(const char *path) { FILE *f = fopen(path, "rb"); if (f) { keep_protocol(f); fclose(f); } }
void LoadProtocol2(FILE *f, int review_load, int third) { (void)review_load; (void)third; if (f) keep_protocol(f); }
void SaveProtocolFile(const char *path) { FILE *f = fopen(path, "wb"); if (f) { if (protocol_size) fwrite(protocol, 1, protocol_size, f); fclose(f); } }
const char *GetP3Version(void) { return "NativeCore stand-in"; }

/* ---- algorithm tables: no derived parameters --------------------------------------------- */
int GetDerivedParameterCount(int algorithm) { (void)algorithm; return 0; }
const char *GetDerivedParameterName(int algorithm, int index) { (void)algorithm; (void)index; return ""; }
void SetDerivedParameterEnabled(int algorithm, int index, int enabled) { (void)algorithm; (void)index; (void)enabled; }
void SetDerivedParameterPrecision(int algorithm, int index, char precision) { (void)algorithm; (void)index; (void)precision; }

/* ---- acquired data of the native program: none ------------------------------------------- */
void ScanAcquisitionData(int *channels, int count, int need_flush) { (void)channels; (void)count; (void)need_flush; }
void ScanAcquisitionDataAll(void) { }
float GetScaledDataValue(int64_t subject_channel_id) { (void)subject_channel_id; return NAN; }
float MinPossibleValue(int channel) { (void)channel; return -FLT_MAX; }
float MaxPossibleValue(int channel) { (void)channel; return FLT_MAX; }
int ReadRawData(int channel, int64_t start, int n, float *data) { (void)channel; (void)start; (void)n; (void)data; return 0; }
void ReadSegmentTimes(int channel, int *n, void **segments) { (void)channel; *n = 0; *segments = NULL; }
void ReadBadSegmentTimes(int channel, int64_t s, int64_t e, int *n, void **segments) { (void)channel; (void)s; (void)e; *n = 0; *segments = NULL; }
void DataParser_GetParserDataTimes(int parser, int *n, void **segments) { (void)parser; *n = 0; *segments = NULL; }
void DestroyParserSetupInfo(void *info, int flags) { (void)info; (void)flags; }
void InsertEvent2(int number, int group, int count, const char *text, int type, int time) { (void)number; (void)group; (void)count; (void)text; (void)type; (void)time; }
void ProcessGroupData(void *app, void *group, int start_line, int group_index, int first, int last) { (void)app; (void)group; (void)start_line; (void)group_index; (void)first; (void)last; }
uint32_t ReadHuge(void *archive, void *buf, uint32_t count) { (void)archive; (void)buf; (void)count; return 0; }

/* Waveform loader of 003: the sample period comes from the managed reader, not from here. */
int64_t ih(void *loader, int chan) { (void)loader; (void)chan; return 0; }
int64_t ii(void *loader) { (void)loader; return 0; }
void ja(void *loader) { (void)loader; }

/* ---- module start-up steps of the native side: nothing to do ------------------------------ */
void hr(void) { }
int ks(void) { return 0; }
int kt(void) { return 0; }
void kw(void) { }
void lk(void *support) { (void)support; }
void ln(void) { }
int heq(void) { return 0; }
int her(void) { return 0; }
void heu(void) { }
void hfl(void) { }
void hfi(void *support) { (void)support; }
void fmx(void) { }
void WXMPMeta_GetVersionInfo_1(void *info) { (void)info; }
void WXMPMeta_Terminate_1(void) { }
void WXMPFiles_GetVersionInfo_1(void *info) { (void)info; }
void WXMPFiles_Terminate_1(void) { }

/* ---- standard-library containers of the decompiled code: nodes hold next at 0 ------------- */
typedef struct { void *begin, *last, *end; } vec;
void TidyStorage(vec *v) { free(v->begin); memset(v, 0, sizeof *v); }
void FreeLayoutBlockStorage(vec *v) { TidyStorage(v); }
void FreeIntBufferStorage(vec *v) { TidyStorage(v); }
void ResetMoNode(void **it) { (void)it; }
void IncrementMoNode(void ***it) { if (*it) *it = (void **)**it; }
void ResetTreeHead(void **head) { *head = NULL; }
void fvg(void **head) { *head = NULL; }
void ResetBufferRange(int64_t *info, int64_t start, int64_t end) { info[0] = start; info[1] = end; }
int64_t FindKeyNode(void *list, int *key) { (void)list; (void)key; return 0; }
void DestroyAtlDestroyable(void *v) { (void)v; }
void *CreateHeadNode(void *holder) { (void)holder; void **n = calloc(1, 32); if (n) { n[0] = n; n[1] = n; } return n; }
void ConstructPk(void *storage, void *result, int flag, uint16_t *val, char nil) { (void)storage; (void)result; (void)flag; (void)val; (void)nil; }
void *ConstructNodeCopy(void *list, const void *value) { (void)list; unsigned char *n = calloc(1, 48); if (n) memcpy(n + 32, value, 16); return n; }
void fwa(void *map, void *result, int *key) { (void)map; (void)result; (void)key; }
void *fuv(void *list) { (void)list; void **n = calloc(1, 48); if (n) { n[1] = n; n[2] = n; } return n; }
void fox(void *buffer, uint64_t size, int ch) { (void)buffer; (void)size; (void)ch; }
void *fbl(void *holder, uint16_t *value) { (void)holder; unsigned char *n = calloc(1, 32); if (n && value) memcpy(n + 16, value, 2); return n; }
/* std::string and vector helpers named by 034: the object is handed back unchanged. */
void fed(void *s) { (void)s; }
void fel(void *s) { (void)s; }
void fem(void *s) { (void)s; }
void feq(void *s) { (void)s; }
void fpi(void *s) { (void)s; }
void fjm(void *s) { (void)s; }
void eay(void *l, void *r) { (void)l; (void)r; }
void *evn(void *self, uint64_t n, char ch) { (void)n; (void)ch; return self; }
void *efm(void *self, const char *p, uint64_t n) { (void)p; (void)n; return self; }
void *fih(void *self, uint64_t off, void *r, uint64_t roff, uint64_t n) { (void)off; (void)r; (void)roff; (void)n; return self; }
int fcq(void *l, const char *r) { (void)l; (void)r; return 0; }
void *fwi(void *first, uint64_t n, void *al, char tag) { (void)n; (void)al; (void)tag; return first; }
void *fwm(void *first, void *last, void *dest, void *al) { (void)first; (void)last; (void)al; return dest; }
void *ezn(void *p, void *v) { (void)v; return p; }
void *fiv(void *first, uint64_t n, void *al, char tag) { (void)n; (void)al; (void)tag; return first; }
void *fjf(void *first, void *last, void *dest, void *al) { (void)first; (void)last; (void)al; return dest; }
void *hmk(void *istr, void *str, char delim) { (void)str; (void)delim; return istr; }
