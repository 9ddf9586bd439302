/* Stand-in for unmanaged.dll, the viewer's native helper library: licence codes, display mode,
 * tile status, metadata parsing and VOCS, the display-capture encoder that feeds the RTSP server.
 * Built by 007_Britetec/VL_MonitorWall.csproj into libunmanaged.so, a name Mono probes for
 * DllImport("unmanaged.dll"). Licences are always refused. The encoder sends a grey 1280x720
 * H.264 stream (baseline) at 25 frames/s with a key frame every 25th frame. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#define WIDTH_MBS 80
#define HEIGHT_MBS 45
#define FRAME_NS 40000000L
#define GOP 25
#define MAX_PAYLOAD 1400
#define MAX_PROXIES 16

uint64_t getInstallationCode(const char *uuid, const char *serialNumber, void *code, uint64_t maxLength) { return 0; }
uint64_t getLicenseSections(const char *data, const char *uuid, const char *serialNumber, const char *lockCode, void *sections, uint64_t maxLength) { return 0; }
uint64_t getVariantID(void) { return 0; }
uint64_t getSoftwareVersion(void) { return 0; }
int hasServerCertificate(void) { return 0; }
int ensureDisplayExtensionMode(void) { return 0; }
void VideoOutputStatusChange(int screen, int tile, int status) {}
int parseVcd(const void *vcd, uint32_t length, int mirrored, void *objects, void *faces) { return 0; }
void notifyRtspStreamerProxyReferenceCount(int lineId, int encoderId, uint32_t referenceCount) {}

/* H.264 bit writer: fixed bits, unsigned Exp-Golomb (se(0) is ue(0)), then trailing bits and
 * emulation prevention on the way out. */
typedef struct { uint8_t b[4096]; int n; } Bits;

static void put(Bits *w, uint32_t v, int count)
{
	while (count-- > 0) {
		if ((v >> count) & 1)
			w->b[w->n >> 3] |= 0x80 >> (w->n & 7);
		w->n++;
	}
}

static void ue(Bits *w, uint32_t v)
{
	int len = 0;
	while ((v + 1) >> (len + 1))
		len++;
	put(w, 0, len);
	put(w, v + 1, len + 1);
}

static int nal(Bits *w, uint8_t *out)
{
	int i, len = 0, zeros = 0;
	put(w, 1, 1);
	for (i = 0; i < (w->n + 7) >> 3; i++) {
		if (zeros >= 2 && w->b[i] <= 3) {
			out[len++] = 3;
			zeros = 0;
		}
		out[len++] = w->b[i];
		zeros = w->b[i] ? 0 : zeros + 1;
	}
	return len;
}

static int makeSps(uint8_t *out)
{
	Bits w = { { 0 }, 0 };
	put(&w, 0x67, 8); put(&w, 66, 8); put(&w, 0xC0, 8); put(&w, 31, 8);	/* baseline, constrained, level 3.1 */
	ue(&w, 0); ue(&w, 0); ue(&w, 2); ue(&w, 1); put(&w, 0, 1);	/* id, frame_num 4 bits, poc type 2, 1 ref frame */
	ue(&w, WIDTH_MBS - 1); ue(&w, HEIGHT_MBS - 1); put(&w, 3, 2); put(&w, 0, 1);	/* frames only, direct 8x8, no crop */
	put(&w, 1, 1); put(&w, 0, 4); put(&w, 1, 1);	/* VUI with timing only */
	put(&w, 1, 32); put(&w, 2 * 1000000000 / FRAME_NS, 32); put(&w, 1, 1); put(&w, 0, 4);	/* fixed 25 frames/s */
	return nal(&w, out);
}

static int makePps(uint8_t *out)
{
	Bits w = { { 0 }, 0 };
	put(&w, 0x68, 8); ue(&w, 0); ue(&w, 0); put(&w, 0, 2);	/* ids, CAVLC, no field order */
	ue(&w, 0); ue(&w, 0); ue(&w, 0); put(&w, 0, 3);	/* 1 slice group, 1 ref each list, no weighting */
	ue(&w, 0); ue(&w, 0); ue(&w, 0); put(&w, 0, 3);	/* qp 26, qs 26, chroma offset 0, flags off */
	return nal(&w, out);
}

static int makeSlice(uint8_t *out, int key, int frameNum)
{
	Bits w = { { 0 }, 0 };
	int i;
	put(&w, key ? 0x65 : 0x41, 8);
	ue(&w, 0); ue(&w, key ? 7 : 5); ue(&w, 0); put(&w, frameNum, 4);
	if (key) {
		ue(&w, 0); put(&w, 0, 2);	/* idr_pic_id, ref pic marking */
	}
	else
		put(&w, 0, 3);	/* no ref override, no list change, sliding window */
	ue(&w, 0);	/* slice_qp_delta */
	if (key)
		for (i = 0; i < WIDTH_MBS * HEIGHT_MBS; i++)
			put(&w, 0x27, 8);	/* I_16x16 DC prediction, no residual: grey */
	else
		ue(&w, WIDTH_MBS * HEIGHT_MBS);	/* every macroblock skipped */
	return nal(&w, out);
}

/* RTP packets as the callback takes them: each one after its length in native byte order. */
typedef struct { uint8_t *o; uint16_t seq; uint32_t ssrc, ts; } Packer;

static void rtp(Packer *p, int marker, const uint8_t *fu, int fuLen, const uint8_t *data, int len)
{
	uint32_t size = 12 + fuLen + len;
	uint8_t h[12] = { 0x80, (marker ? 0x80 : 0) | 96, p->seq >> 8, p->seq, p->ts >> 24, p->ts >> 16, p->ts >> 8, p->ts,
		p->ssrc >> 24, p->ssrc >> 16, p->ssrc >> 8, p->ssrc };
	memcpy(p->o, &size, 4);
	memcpy(p->o + 4, h, 12);
	memcpy(p->o + 16, fu, fuLen);
	memcpy(p->o + 16 + fuLen, data, len);
	p->o += 4 + size;
	p->seq++;
}

static void packNal(Packer *p, const uint8_t *n, int len, int last)
{
	uint8_t fu[2] = { (n[0] & 0x60) | 28, 0x80 | (n[0] & 0x1f) };	/* FU-A, start bit */
	int pos, chunk;
	if (len <= MAX_PAYLOAD) {
		rtp(p, last, fu, 0, n, len);
		return;
	}
	for (pos = 1; pos < len; pos += chunk) {
		chunk = len - pos < MAX_PAYLOAD ? len - pos : MAX_PAYLOAD;
		if (pos + chunk == len)
			fu[1] |= 0x40;
		rtp(p, last && pos + chunk == len, fu, 2, n + pos, chunk);
		fu[1] &= 0x7f;
	}
}

typedef int (*VocsCallback)(int lineId, int encoderId, const uint8_t *data, uint32_t length, double captureTimeS, uint32_t captureTime90kHz, uint32_t flags);
typedef struct { int used, stop, lineId, encoderId; VocsCallback callback; pthread_t thread; } Proxy;
static Proxy s_proxies[MAX_PROXIES];
static pthread_mutex_t s_mutex = PTHREAD_MUTEX_INITIALIZER;

static void *Encode(void *arg)
{
	Proxy *proxy = arg;
	uint8_t sps[64], pps[16], slice[8192], frame[16384];
	int spsLen = makeSps(sps), ppsLen = makePps(pps), stop, sliceLen, key;
	Packer p = { frame, 0, 0x56000000u | (proxy->lineId & 0xfff) << 12 | (proxy->encoderId & 0xfff), 0 };
	VocsCallback callback;
	struct timespec next, now;
	uint32_t n;
	clock_gettime(CLOCK_MONOTONIC, &next);
	for (n = 0; ; n++) {
		pthread_mutex_lock(&s_mutex);
		stop = proxy->stop;
		callback = proxy->callback;
		pthread_mutex_unlock(&s_mutex);
		if (stop)
			break;
		key = n % GOP == 0;
		sliceLen = makeSlice(slice, key, n % GOP % 16);
		p.o = frame;
		p.ts = (uint32_t)((uint64_t)next.tv_sec * 90000 + (uint64_t)next.tv_nsec * 9 / 100000);
		if (key) {
			packNal(&p, sps, spsLen, 0);
			packNal(&p, pps, ppsLen, 0);
		}
		packNal(&p, slice, sliceLen, 1);
		clock_gettime(CLOCK_REALTIME, &now);
		callback(proxy->lineId, proxy->encoderId, frame, (uint32_t)(p.o - frame), now.tv_sec - 946684800.0 + now.tv_nsec / 1e9, p.ts, key);
		next.tv_nsec += FRAME_NS;
		if (next.tv_nsec >= 1000000000L) {
			next.tv_sec++;
			next.tv_nsec -= 1000000000L;
		}
		clock_gettime(CLOCK_MONOTONIC, &now);
		if (now.tv_sec > next.tv_sec + 1)	/* far behind: no burst to catch up */
			next = now;
		clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
	}
	return NULL;
}

static Proxy *Find(int lineId, int encoderId)
{
	int i;
	for (i = 0; i < MAX_PROXIES; i++)
		if (s_proxies[i].used && !s_proxies[i].stop && s_proxies[i].lineId == lineId && s_proxies[i].encoderId == encoderId)
			return &s_proxies[i];
	return NULL;
}

int addRtspStreamerProxyToVocs(int lineId, int encoderId, VocsCallback callback)
{
	Proxy *proxy;
	int i, ok = 1;
	if (!callback)
		return 0;
	pthread_mutex_lock(&s_mutex);
	proxy = Find(lineId, encoderId);
	if (proxy)
		proxy->callback = callback;
	else {
		for (i = 0; i < MAX_PROXIES && s_proxies[i].used; i++)
			;
		ok = i < MAX_PROXIES;
		if (ok) {
			proxy = &s_proxies[i];
			proxy->used = 1;
			proxy->stop = 0;
			proxy->lineId = lineId;
			proxy->encoderId = encoderId;
			proxy->callback = callback;
			ok = pthread_create(&proxy->thread, NULL, Encode, proxy) == 0;
			proxy->used = ok;
		}
	}
	pthread_mutex_unlock(&s_mutex);
	return ok;
}

int removeRtspStreamerProxyFromVocs(int lineId, int encoderId)
{
	Proxy *proxy;
	pthread_mutex_lock(&s_mutex);
	proxy = Find(lineId, encoderId);
	if (proxy)
		proxy->stop = 1;
	pthread_mutex_unlock(&s_mutex);
	if (!proxy)
		return 0;
	pthread_join(proxy->thread, NULL);	/* no callback after this returns */
	pthread_mutex_lock(&s_mutex);
	proxy->used = 0;
	pthread_mutex_unlock(&s_mutex);
	return 1;
}

int getVocsSessionDescription(int lineId, int encoderId, uint32_t *profileIdc, uint32_t *profileIop, uint32_t *level,
	uint8_t *sps, uint32_t spsMaxLength, uint32_t *spsLength, uint8_t *pps, uint32_t ppsMaxLength, uint32_t *ppsLength)
{
	uint8_t s[64], q[16];
	int sLen = makeSps(s), qLen = makePps(q);
	if ((uint32_t)sLen > spsMaxLength || (uint32_t)qLen > ppsMaxLength)
		return 0;
	memcpy(sps, s, sLen);
	memcpy(pps, q, qLen);
	*spsLength = sLen;
	*ppsLength = qLen;
	*profileIdc = s[1];
	*profileIop = s[2];
	*level = s[3];
	return 1;
}
