/*
 * Stand-in for the maker's TG_SMST8.DLL (MP4 reading and writing, H.264/AAC helpers), which can't
 * be had. Only the functions that File_MP4.cs calls on the streaming, HLS and recording paths are
 * here. The container work is handed on to libavformat: a file is read through the MP4 demuxer
 * (one demuxer per track, so video and audio are read at their own pace) and written through the
 * MP4 muxer. Handles are slots of handles.h, so that 0 means failure.
 *
 * Reading gives each sample as stored in the file (H.264 with 4-byte NAL lengths, raw AAC) with
 * its decode time, duration and composition offset in the track's timescale.
 * Writing takes H.264 as start-code or length-prefixed NAL units (SPS and PPS become the track's
 * configuration) and AAC raw or with ADTS headers. Samples are spooled to a temporary file and the
 * MP4 is muxed on MP4_Close, once every track and its configuration are known. Raw AAC without
 * ADTS headers or a sample rate at MP4_Create is written as 44100 Hz, which nothing else tells.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavutil/channel_layout.h>
#include "../handles.h"

#define CODEC_MP4V 1000

typedef struct {
    AVFormatContext *fc;   /* this track's own demuxer; the other tracks are discarded */
    int idx;               /* stream index, -1 when the file has no such track */
    AVPacket *next;        /* next sample, read ahead for size queries */
    int has_next;
    int cur, end;          /* index of the next sample; end is exclusive, -1 for no end */
    int64_t end_time;      /* samples from this time on are past the range, -1 for none */
} Track;

typedef struct {
    Track v, a;
} Reader;

typedef struct {
    FILE *spool;
    char path[4096];
    uint32_t width, height, timescale, audio_rate, audio_channels;
    double fps;
    uint8_t sps[256], pps[256];
    int sps_len, pps_len, video_codec;
    uint8_t asc[2];
    int has_asc, has_video, has_audio;
    int64_t vtime, atime;
} Writer;

typedef struct {
    int type; /* 1 reader, 2 writer */
    Reader *r;
    Writer *w;
} Handle;

static uint32_t handle_add(int type, void *p)
{
    Handle *hd = calloc(1, sizeof(Handle));
    hd->type = type;
    if (type == 1) hd->r = p; else hd->w = p;
    uint32_t h = handle_new(hd);
    if (!h) free(hd);
    return h;
}

/* The callers build paths with backslashes. */
static void copy_path(char *dst, const char *src)
{
    snprintf(dst, 4096, "%s", src);
    for (char *p = dst; *p; p++) if (*p == '\\') *p = '/';
}

/* ---- H.264 and AAC helpers ---- */

typedef struct { const uint8_t *p; int len, pos; } Bits;

static int bit(Bits *b)
{
    if (b->pos >= b->len * 8) return 0;
    int v = (b->p[b->pos >> 3] >> (7 - (b->pos & 7))) & 1;
    b->pos++;
    return v;
}
static uint32_t bits(Bits *b, int n) { uint32_t v = 0; while (n--) v = (v << 1) | bit(b); return v; }
static uint32_t ue(Bits *b)
{
    int zeros = 0;
    while (!bit(b) && zeros < 32) zeros++;
    return zeros >= 32 ? 0 : ((1u << zeros) - 1) + bits(b, zeros);
}
static int32_t se(Bits *b) { uint32_t v = ue(b); return (v & 1) ? (int32_t)((v + 1) / 2) : -(int32_t)(v / 2); }

/* Finds the next start-code NAL unit at or after *pos; returns its start and sets its length. */
static const uint8_t *next_nal(const uint8_t *d, int len, int *pos, int *nal_len)
{
    int i = *pos;
    while (i + 3 <= len && !(d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1)) i++;
    if (i + 3 > len) return NULL;
    int start = i + 3, e = start;
    while (e + 3 <= len && !(d[e] == 0 && d[e + 1] == 0 && (d[e + 2] == 1 || (d[e + 2] == 0 && e + 3 < len && d[e + 3] == 1)))) e++;
    if (e + 3 > len) e = len;
    *pos = e;
    *nal_len = e - start;
    return d + start;
}

/* Width and height from an SPS NAL unit (header byte first). */
static void sps_size(const uint8_t *nal, int len, int *width, int *height)
{
    uint8_t rbsp[512];
    int n = 0;
    for (int i = 1; i < len && n < (int)sizeof(rbsp); i++) {
        if (i >= 3 && nal[i] == 3 && nal[i - 1] == 0 && nal[i - 2] == 0) continue;
        rbsp[n++] = nal[i];
    }
    Bits b = { rbsp, n, 0 };
    int profile = bits(&b, 8);
    bits(&b, 16);
    ue(&b);
    int chroma = 1;
    if (profile == 100 || profile == 110 || profile == 122 || profile == 244 || profile == 44 ||
        profile == 83 || profile == 86 || profile == 118 || profile == 128 || profile == 138 ||
        profile == 139 || profile == 134 || profile == 135) {
        chroma = ue(&b);
        if (chroma == 3) bit(&b);
        ue(&b);
        ue(&b);
        bit(&b);
        if (bit(&b)) {
            for (int i = 0; i < (chroma != 3 ? 8 : 12); i++) {
                if (!bit(&b)) continue;
                int size = i < 6 ? 16 : 64, last = 8, next = 8;
                for (int j = 0; j < size && next != 0; j++) {
                    next = (last + se(&b) + 256) % 256;
                    if (next != 0) last = next;
                }
            }
        }
    }
    ue(&b);
    uint32_t poc_type = ue(&b);
    if (poc_type == 0) ue(&b);
    else if (poc_type == 1) {
        bit(&b);
        se(&b);
        se(&b);
        uint32_t cycle = ue(&b);
        for (uint32_t i = 0; i < cycle && i < 256; i++) se(&b);
    }
    ue(&b);
    bit(&b);
    uint32_t w = ue(&b) + 1, h = ue(&b) + 1;
    int frame_mbs_only = bit(&b);
    if (!frame_mbs_only) bit(&b);
    bit(&b);
    uint32_t cl = 0, cr = 0, ct = 0, cb = 0;
    if (bit(&b)) { cl = ue(&b); cr = ue(&b); ct = ue(&b); cb = ue(&b); }
    int cx = (chroma == 1 || chroma == 2) ? 2 : 1;
    int cy = (chroma == 1 ? 2 : 1) * (2 - frame_mbs_only);
    *width = (int)(w * 16 - cx * (cl + cr));
    *height = (int)((2 - frame_mbs_only) * h * 16 - cy * (ct + cb));
}

/* audioProfileLevelIndication (ISO/IEC 14496-3) for an AAC configuration. */
static uint8_t aac_profile_level(int rate, int channels)
{
    if (rate <= 24000 && channels <= 2) return 0x28;
    if (rate <= 48000 && channels <= 2) return 0x29;
    if (rate <= 48000 && channels <= 5) return 0x2A;
    return 0x2B;
}

static const int aac_rates[13] = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

static int rate_index(int rate)
{
    for (int i = 0; i < 13; i++) if (aac_rates[i] == rate) return i;
    return 4;
}

static int asc_rate(const uint8_t *asc) { int i = ((asc[0] & 7) << 1) | (asc[1] >> 7); return i < 13 ? aac_rates[i] : 44100; }
static int asc_channels(const uint8_t *asc) { return (asc[1] >> 3) & 15; }

/* AudioSpecificConfig from an ADTS header; returns 0 when data does not start with one. */
static int adts_config(const uint8_t *d, int len, uint8_t asc[2], int *header_len)
{
    if (len < 7 || d[0] != 0xFF || (d[1] & 0xF0) != 0xF0) return 0;
    int obj = (d[2] >> 6) + 1, freq = (d[2] >> 2) & 15, ch = ((d[2] & 1) << 2) | (d[3] >> 6);
    asc[0] = (uint8_t)((obj << 3) | (freq >> 1));
    asc[1] = (uint8_t)(((freq & 1) << 7) | (ch << 3));
    *header_len = (d[1] & 1) ? 7 : 9;
    return 1;
}

int MP4_GetAACInfo(const uint8_t *pdata, uint32_t len, uint8_t *profile_level, uint8_t *config, int *configlen)
{
    uint8_t asc[2];
    int hl;
    if (!pdata || !adts_config(pdata, (int)len, asc, &hl)) return 0;
    memcpy(config, asc, 2);
    *configlen = 2;
    *profile_level = aac_profile_level(asc_rate(asc), asc_channels(asc));
    return 1;
}

void MP4_FillAdtsHeader(uint8_t *adts, int len, const uint8_t *config, int audiotype)
{
    int obj = config[0] >> 3, freq = ((config[0] & 7) << 1) | (config[1] >> 7), ch = (config[1] >> 3) & 15;
    adts[0] = 0xFF;
    adts[1] = audiotype ? 0xF9 : 0xF1;
    adts[2] = (uint8_t)((((obj - 1) & 3) << 6) | (freq << 2) | (ch >> 2));
    adts[3] = (uint8_t)(((ch & 3) << 6) | ((len >> 11) & 3));
    adts[4] = (uint8_t)((len >> 3) & 0xFF);
    adts[5] = (uint8_t)(((len & 7) << 5) | 0x1F);
    adts[6] = 0xFC;
}

void MP4_GetResolutionFromH264SeqParameter(const uint8_t *data, int len, int *width, int *height)
{
    int pos = 0, nl;
    const uint8_t *nal;
    while ((nal = next_nal(data, len, &pos, &nl)) != NULL) {
        if (nl > 0 && (nal[0] & 0x1F) == 7) { sps_size(nal, nl, width, height); return; }
    }
    if (len > 0 && (data[0] & 0x1F) == 7) sps_size(data, len, width, height);
}

/* SPS and PPS (with their header byte) from start-code data, each cut to the callers' 100 bytes. */
void MP4_GetSeqPicParames(const uint8_t *data, int len, uint8_t *seq, int *seqlen, uint8_t *pic, int *piclen)
{
    int pos = 0, nl;
    const uint8_t *nal;
    *seqlen = 0;
    *piclen = 0;
    while ((nal = next_nal(data, len, &pos, &nl)) != NULL) {
        if (nl <= 0) continue;
        int n = nl > 100 ? 100 : nl;
        if ((nal[0] & 0x1F) == 7 && *seqlen == 0) { memcpy(seq, nal, n); *seqlen = n; }
        if ((nal[0] & 0x1F) == 8 && *piclen == 0) { memcpy(pic, nal, n); *piclen = n; }
    }
}

/* ---- reading ---- */

static void track_close(Track *t)
{
    av_packet_free(&t->next);
    if (t->fc) avformat_close_input(&t->fc);
}

static int track_open(Track *t, const char *path, enum AVMediaType type)
{
    AVDictionary *opt = NULL;
    av_dict_set(&opt, "ignore_editlist", "1", 0);
    t->idx = -1;
    t->end = -1;
    t->end_time = -1;
    int ret = avformat_open_input(&t->fc, path, av_find_input_format("mp4"), &opt);
    av_dict_free(&opt);
    if (ret < 0) { t->fc = NULL; return 0; }
    for (unsigned i = 0; i < t->fc->nb_streams; i++) {
        if (t->idx < 0 && t->fc->streams[i]->codecpar->codec_type == type) t->idx = (int)i;
        else t->fc->streams[i]->discard = AVDISCARD_ALL;
    }
    t->next = av_packet_alloc();
    return 1;
}

static AVStream *track_stream(Track *t) { return t->idx >= 0 ? t->fc->streams[t->idx] : NULL; }

static int entry_count(Track *t) { return t->idx >= 0 ? avformat_index_get_entries_count(track_stream(t)) : 0; }

/* Moves the track to sample i, read exactly from there on. */
static void track_seek(Track *t, int i)
{
    if (t->idx < 0) return;
    if (t->has_next) { av_packet_unref(t->next); t->has_next = 0; }
    t->cur = i;
    if (i >= entry_count(t)) return;
    const AVIndexEntry *e = avformat_index_get_entry(track_stream(t), i);
    av_seek_frame(t->fc, t->idx, e->timestamp, AVSEEK_FLAG_ANY);
}

/* The next sample of the track, read ahead; NULL at the end of the file or of the range. */
static AVPacket *track_peek(Track *t)
{
    if (t->idx < 0) return NULL;
    if (!t->has_next) {
        if (t->cur >= entry_count(t)) return NULL;
        if (t->end >= 0 && t->cur > t->end) return NULL;
        while (av_read_frame(t->fc, t->next) >= 0) {
            if (t->next->stream_index == t->idx) { t->has_next = 1; break; }
            av_packet_unref(t->next);
        }
        if (!t->has_next) return NULL;
    }
    if (t->end_time >= 0 && t->next->dts >= t->end_time) return NULL;
    return t->next;
}

static int track_read(Track *t, uint8_t *buf, int offset, int buflen, uint64_t *ts, uint64_t *dur, uint64_t *cto, int *sync)
{
    AVPacket *p = track_peek(t);
    if (!p) return 0;
    if (!buf || buflen == 0) return p->size;
    if (offset < 0 || offset + p->size > buflen) return 0;
    memcpy(buf + offset, p->data, p->size);
    if (ts) *ts = (uint64_t)p->dts;
    if (dur) *dur = (uint64_t)p->duration;
    if (cto) *cto = p->pts > p->dts ? (uint64_t)(p->pts - p->dts) : 0;
    if (sync) *sync = (p->flags & AV_PKT_FLAG_KEY) ? 1 : 0;
    int size = p->size;
    av_packet_unref(p);
    t->has_next = 0;
    t->cur++;
    return size;
}

static void reader_free(Reader *r)
{
    track_close(&r->v);
    track_close(&r->a);
    free(r);
}

uint32_t MP4_Open(const char *filepath)
{
    char path[4096];
    if (!filepath) return 0;
    av_log_set_level(AV_LOG_QUIET);
    Reader *r = calloc(1, sizeof(Reader));
    copy_path(path, filepath);
    if (!track_open(&r->v, path, AVMEDIA_TYPE_VIDEO) || !track_open(&r->a, path, AVMEDIA_TYPE_AUDIO) ||
        (r->v.idx < 0 && r->a.idx < 0)) {
        reader_free(r);
        return 0;
    }
    uint32_t h = handle_add(1, r);
    if (!h) reader_free(r);
    return h;
}

static Reader *reader(uint32_t h) { Handle *p = handle_get(h); return p && p->type == 1 ? p->r : NULL; }

static int track_id(Track *t) { return t->idx >= 0 ? (track_stream(t)->id > 0 ? track_stream(t)->id : t->idx + 1) : 0; }
static int track_timescale(Track *t) { return t->idx >= 0 ? track_stream(t)->time_base.den : 0; }

/* SPS and PPS of the video track from its avcC. */
static void avcc_params(AVCodecParameters *par, const uint8_t **sps, int *sps_len, const uint8_t **pps, int *pps_len)
{
    const uint8_t *d = par->extradata;
    int n = par->extradata_size, pos = 6;
    *sps_len = *pps_len = 0;
    if (n < 7 || d[0] != 1) return;
    if (pos + 2 <= n && (d[5] & 0x1F) > 0) {
        *sps_len = (d[pos] << 8) | d[pos + 1];
        *sps = d + pos + 2;
        pos += 2 + *sps_len;
        for (int i = 1; i < (d[5] & 0x1F) && pos + 2 <= n; i++) pos += 2 + ((d[pos] << 8) | d[pos + 1]);
    }
    if (pos + 3 <= n && d[pos] > 0) {
        *pps_len = (d[pos + 1] << 8) | d[pos + 2];
        *pps = d + pos + 3;
    }
    if (*sps_len && *sps - d + *sps_len > n) *sps_len = 0;
    if (*pps_len && *pps - d + *pps_len > n) *pps_len = 0;
}

int MP4_GetSDPInfo(uint32_t h, double *dur, int *vtrack, int *vtimescale, uint8_t *vprofile,
                   uint8_t *seq, int *seqlen, uint8_t *pic, int *piclen, int *atrack, int *atimescale,
                   uint8_t *aprofile, uint8_t *aconfig, int *aconfiglen, int *width, int *height)
{
    Reader *r = reader(h);
    if (!r) return 0;
    AVStream *vs = track_stream(&r->v), *as = track_stream(&r->a);
    *dur = r->v.fc->duration > 0 ? r->v.fc->duration / (double)AV_TIME_BASE : 0;
    if (vs && vs->duration > 0) *dur = vs->duration * av_q2d(vs->time_base);
    *vtrack = track_id(&r->v);
    *vtimescale = track_timescale(&r->v);
    *seqlen = *piclen = 0;
    *width = *height = 0;
    if (vs) {
        const uint8_t *sps = NULL, *pps = NULL;
        int sl, pl;
        avcc_params(vs->codecpar, &sps, &sl, &pps, &pl);
        if (sl <= 500) { memcpy(seq, sps, sl); *seqlen = sl; }
        if (pl <= 500) { memcpy(pic, pps, pl); *piclen = pl; }
        if (sl >= 4) memcpy(vprofile, sps + 1, 3);
        *width = vs->codecpar->width;
        *height = vs->codecpar->height;
    }
    *atrack = track_id(&r->a);
    *atimescale = track_timescale(&r->a);
    *aconfiglen = 0;
    if (as && as->codecpar->extradata_size >= 2 && as->codecpar->extradata_size <= 100) {
        memcpy(aconfig, as->codecpar->extradata, as->codecpar->extradata_size);
        *aconfiglen = as->codecpar->extradata_size;
        *aprofile = aac_profile_level(as->codecpar->sample_rate, as->codecpar->ch_layout.nb_channels);
    }
    return 1;
}

/* pdata gets the track's decoder configuration; codec 1 is H.264 or AAC, 0 anything else. */
static int track_format(Track *t, uint8_t *pdata, uint32_t len, uint32_t *count, uint32_t *codec, uint32_t *bitrate, enum AVCodecID id)
{
    AVStream *s = track_stream(t);
    *count = (uint32_t)entry_count(t);
    *codec = s && s->codecpar->codec_id == id ? 1 : 0;
    *bitrate = s ? (uint32_t)s->codecpar->bit_rate : 0;
    if (!s || !pdata || (uint32_t)s->codecpar->extradata_size > len) return 0;
    memcpy(pdata, s->codecpar->extradata, s->codecpar->extradata_size);
    return s->codecpar->extradata_size;
}

int MP4_GetVideoFormat(uint32_t h, uint8_t *pdata, uint32_t len, uint32_t *count, uint32_t *codec, uint32_t *bitrate, uint32_t *fps)
{
    Reader *r = reader(h);
    if (!r) return 0;
    AVStream *s = track_stream(&r->v);
    *fps = s && s->avg_frame_rate.den ? (uint32_t)(av_q2d(s->avg_frame_rate) + 0.5) : 0;
    return track_format(&r->v, pdata, len, count, codec, bitrate, AV_CODEC_ID_H264);
}

int MP4_GetAudioFormat(uint32_t h, uint8_t *pdata, uint32_t len, uint32_t *count, uint32_t *codec, uint32_t *bitrate)
{
    Reader *r = reader(h);
    if (!r) return 0;
    return track_format(&r->a, pdata, len, count, codec, bitrate, AV_CODEC_ID_AAC);
}

static int64_t entry_time(Track *t, int i) { return avformat_index_get_entry(track_stream(t), i)->timestamp; }

/* First audio sample at or after a video time. */
static int audio_index_at(Reader *r, int64_t vtime)
{
    if (r->a.idx < 0) return 0;
    int64_t at = av_rescale_q(vtime, track_stream(&r->v)->time_base, track_stream(&r->a)->time_base);
    int n = entry_count(&r->a), i = 0;
    while (i < n && entry_time(&r->a, i) < at) i++;
    return i;
}

/* Video samples istartid..iendid (iendid -1: to the end) and the audio samples of that time. */
void MP4_SetReadSampleRange(uint32_t h, int istartid, int iendid)
{
    Reader *r = reader(h);
    if (!r) return;
    int n = entry_count(&r->v);
    if (istartid < 0) istartid = 0;
    r->v.end = iendid;
    r->a.end_time = -1;
    track_seek(&r->v, istartid);
    if (r->v.idx < 0) return;
    track_seek(&r->a, istartid < n ? audio_index_at(r, entry_time(&r->v, istartid)) : entry_count(&r->a));
    if (iendid >= 0 && iendid + 1 < n && r->a.idx >= 0)
        r->a.end_time = av_rescale_q(entry_time(&r->v, iendid + 1), track_stream(&r->v)->time_base, track_stream(&r->a)->time_base);
}

/* Starts at the last video sync sample at or before the time; gives back where both tracks start. */
void MP4_SetPlayStartTime(uint32_t h, uint64_t *ms, uint64_t *vtime, uint64_t *atime)
{
    Reader *r = reader(h);
    if (!r) return;
    r->v.end = -1;
    r->a.end_time = -1;
    if (r->v.idx < 0) return;
    AVStream *s = track_stream(&r->v);
    int64_t want = av_rescale_q((int64_t)*ms, (AVRational){ 1, 1000 }, s->time_base);
    int n = entry_count(&r->v), start = 0;
    for (int i = 0; i < n && entry_time(&r->v, i) <= want; i++)
        if (avformat_index_get_entry(s, i)->flags & AVINDEX_KEYFRAME) start = i;
    track_seek(&r->v, start);
    int ai = n ? audio_index_at(r, entry_time(&r->v, start)) : 0;
    track_seek(&r->a, ai);
    *vtime = n ? (uint64_t)entry_time(&r->v, start) : 0;
    *atime = ai < entry_count(&r->a) ? (uint64_t)entry_time(&r->a, ai) : 0;
    *ms = (uint64_t)av_rescale_q((int64_t)*vtime, s->time_base, (AVRational){ 1, 1000 });
}

int MP4_GetNextVideoSample(uint32_t h, uint8_t *buf, int len, uint64_t *ts, uint64_t *dur, uint64_t *cto)
{
    Reader *r = reader(h);
    return r ? track_read(&r->v, buf, 0, len, ts, dur, cto, NULL) : 0;
}

int MP4_GetNextVideoSample2(uint32_t h, uint8_t *buf, int offset, int len, uint64_t *ts, uint64_t *dur, uint64_t *cto, int *sync)
{
    Reader *r = reader(h);
    return r ? track_read(&r->v, buf, offset, len, ts, dur, cto, sync) : 0;
}

int MP4_GetNextAudioSample(uint32_t h, uint8_t *buf, int len, uint64_t *ts)
{
    Reader *r = reader(h);
    return r ? track_read(&r->a, buf, 0, len, ts, NULL, NULL, NULL) : 0;
}

int MP4_GetNextAudioSample2(uint32_t h, uint8_t *buf, int offset, int len, uint64_t *ts)
{
    Reader *r = reader(h);
    return r ? track_read(&r->a, buf, offset, len, ts, NULL, NULL, NULL) : 0;
}

/* A sample from the track's table: its size, or 0 past the last. The table holds no composition offsets. */
int MP4_GetSampleInfo(uint32_t h, int bvideo, int index, uint64_t *ts, uint64_t *dur, uint64_t *cto, int *sync)
{
    Reader *r = reader(h);
    if (!r) return 0;
    Track *t = bvideo ? &r->v : &r->a;
    int n = entry_count(t);
    if (index < 0 || index >= n) return 0;
    AVStream *s = track_stream(t);
    const AVIndexEntry *e = avformat_index_get_entry(s, index);
    int64_t next = index + 1 < n ? entry_time(t, index + 1) : (s->duration > e->timestamp ? s->duration : e->timestamp);
    *ts = (uint64_t)e->timestamp;
    *dur = (uint64_t)(next - e->timestamp);
    *cto = 0;
    *sync = (e->flags & AVINDEX_KEYFRAME) ? 1 : 0;
    return e->size;
}

/* ---- writing ---- */

typedef struct { int32_t video, key, dur, size; int64_t dts; } SpoolRecord;

static void writer_free(Writer *w)
{
    fclose(w->spool);
    free(w);
}

uint32_t MP4_Create(const char *path, uint32_t width, uint32_t height, uint32_t timescale, double fps,
                    uint32_t bits_per_sample, uint32_t sample_rate, uint32_t channels, const char *log)
{
    (void)bits_per_sample;
    (void)log;
    if (!path) return 0;
    av_log_set_level(AV_LOG_QUIET);
    Writer *w = calloc(1, sizeof(Writer));
    copy_path(w->path, path);
    FILE *test = fopen(w->path, "wb");
    w->spool = tmpfile();
    if (!test || !w->spool) {
        if (test) fclose(test);
        if (w->spool) fclose(w->spool);
        free(w);
        return 0;
    }
    fclose(test);
    w->width = width;
    w->height = height;
    w->timescale = timescale ? timescale : 90000;
    w->fps = fps;
    w->audio_rate = sample_rate;
    w->audio_channels = channels;
    uint32_t h = handle_add(2, w);
    if (!h) writer_free(w);
    return h;
}

static Writer *writer(uint32_t h) { Handle *p = handle_get(h); return p && p->type == 2 ? p->w : NULL; }

static uint32_t audio_timescale(Writer *w) { return w->audio_rate ? w->audio_rate : w->timescale; }

static void spool(Writer *w, int video, int key, int64_t dts, int dur, const uint8_t *d, int size)
{
    SpoolRecord rec = { video, key, dur, size, dts };
    fwrite(&rec, sizeof(rec), 1, w->spool);
    fwrite(d, 1, size, w->spool);
}

/* Splits length-prefixed data when the lengths cover it exactly, start-code data otherwise. */
static int split_nals(const uint8_t *d, int len, const uint8_t **nals, int *lens, int max)
{
    int n = 0, pos = 0;
    while (pos + 4 < len && n < max) {
        uint32_t l = ((uint32_t)d[pos] << 24) | (d[pos + 1] << 16) | (d[pos + 2] << 8) | d[pos + 3];
        if (l == 0 || l > (uint32_t)(len - pos - 4) || (d[pos + 4] & 0x80)) break;
        nals[n] = d + pos + 4;
        lens[n++] = (int)l;
        pos += 4 + (int)l;
    }
    if (pos == len && n > 0) return n;
    n = 0;
    pos = 0;
    int nl;
    const uint8_t *nal;
    while (n < max && (nal = next_nal(d, len, &pos, &nl)) != NULL)
        if (nl > 0) { nals[n] = nal; lens[n++] = nl; }
    return n;
}

int MP4_AddVWithDur(uint32_t h, const uint8_t *pdata, uint32_t len, int vcodec, int dur)
{
    Writer *w = writer(h);
    if (!w || !pdata) return 0;
    w->video_codec = vcodec;
    if (dur <= 0) dur = (int)(w->timescale / (w->fps > 0 ? w->fps : 30));
    if (vcodec == CODEC_MP4V) {
        w->has_video = 1;
        spool(w, 1, 1, w->vtime, dur, pdata, (int)len);
        w->vtime += dur;
        return 1;
    }
    const uint8_t *nals[256];
    int lens[256], n = split_nals(pdata, (int)len, nals, lens, 256), key = 0, size = 0;
    uint8_t *out = malloc(len + 4 * 256);
    for (int i = 0; i < n; i++) {
        int type = nals[i][0] & 0x1F;
        if (type == 7 || type == 8) {
            uint8_t *dst = type == 7 ? w->sps : w->pps;
            int *dl = type == 7 ? &w->sps_len : &w->pps_len;
            if (lens[i] <= 256) { memcpy(dst, nals[i], lens[i]); *dl = lens[i]; }
            continue;
        }
        if (type == 9) continue;
        if (type == 5) key = 1;
        out[size] = (uint8_t)(lens[i] >> 24);
        out[size + 1] = (uint8_t)(lens[i] >> 16);
        out[size + 2] = (uint8_t)(lens[i] >> 8);
        out[size + 3] = (uint8_t)lens[i];
        memcpy(out + size + 4, nals[i], lens[i]);
        size += 4 + lens[i];
    }
    if (size > 0) {
        w->has_video = 1;
        spool(w, 1, key, w->vtime, dur, out, size);
        w->vtime += dur;
    }
    free(out);
    return 1;
}

int MP4_AddAWithDur(uint32_t h, const uint8_t *pdata, uint32_t len, int acodec, int dur)
{
    (void)acodec;
    Writer *w = writer(h);
    if (!w || !pdata || len == 0) return 0;
    uint8_t asc[2];
    int hl = 0;
    if (adts_config(pdata, (int)len, asc, &hl)) {
        if (!w->has_asc) { memcpy(w->asc, asc, 2); w->has_asc = 1; }
    } else if (!w->has_asc) {
        /* Raw AAC: the first element tells one channel (SCE) from two (CPE). */
        int ch = w->audio_channels ? (int)w->audio_channels : ((pdata[0] >> 5) == 1 ? 2 : 1);
        int ri = rate_index(w->audio_rate ? (int)w->audio_rate : 44100);
        w->asc[0] = (uint8_t)((2 << 3) | (ri >> 1));
        w->asc[1] = (uint8_t)(((ri & 1) << 7) | (ch << 3));
        w->has_asc = 1;
    }
    if ((uint32_t)hl >= len) return 0;
    if (dur <= 0) dur = (int)((int64_t)1024 * audio_timescale(w) / asc_rate(w->asc));
    w->has_audio = 1;
    spool(w, 0, 1, w->atime, dur, pdata + hl, (int)len - hl);
    w->atime += dur;
    return 1;
}

static AVStream *add_video(AVFormatContext *oc, Writer *w)
{
    AVStream *s = avformat_new_stream(oc, NULL);
    AVCodecParameters *p = s->codecpar;
    p->codec_type = AVMEDIA_TYPE_VIDEO;
    p->codec_id = w->video_codec == CODEC_MP4V ? AV_CODEC_ID_MPEG4 : AV_CODEC_ID_H264;
    int width = (int)w->width, height = (int)w->height;
    if ((!width || !height) && w->sps_len) sps_size(w->sps, w->sps_len, &width, &height);
    p->width = width;
    p->height = height;
    if (p->codec_id == AV_CODEC_ID_H264 && w->sps_len >= 4 && w->pps_len) {
        int n = 11 + w->sps_len + w->pps_len;
        uint8_t *x = av_mallocz(n + AV_INPUT_BUFFER_PADDING_SIZE);
        x[0] = 1;
        memcpy(x + 1, w->sps + 1, 3);
        x[4] = 0xFF;
        x[5] = 0xE1;
        x[6] = (uint8_t)(w->sps_len >> 8);
        x[7] = (uint8_t)w->sps_len;
        memcpy(x + 8, w->sps, w->sps_len);
        x[8 + w->sps_len] = 1;
        x[9 + w->sps_len] = (uint8_t)(w->pps_len >> 8);
        x[10 + w->sps_len] = (uint8_t)w->pps_len;
        memcpy(x + 11 + w->sps_len, w->pps, w->pps_len);
        p->extradata = x;
        p->extradata_size = n;
    }
    s->time_base = (AVRational){ 1, (int)w->timescale };
    return s;
}

static AVStream *add_audio(AVFormatContext *oc, Writer *w)
{
    AVStream *s = avformat_new_stream(oc, NULL);
    AVCodecParameters *p = s->codecpar;
    p->codec_type = AVMEDIA_TYPE_AUDIO;
    p->codec_id = AV_CODEC_ID_AAC;
    p->sample_rate = asc_rate(w->asc);
    av_channel_layout_default(&p->ch_layout, asc_channels(w->asc) ? asc_channels(w->asc) : 2);
    p->frame_size = 1024;
    p->extradata = av_mallocz(2 + AV_INPUT_BUFFER_PADDING_SIZE);
    memcpy(p->extradata, w->asc, 2);
    p->extradata_size = 2;
    s->time_base = (AVRational){ 1, (int)audio_timescale(w) };
    return s;
}

/* Muxes the spooled samples into the MP4 file. */
static int writer_finish(Writer *w)
{
    AVFormatContext *oc = NULL;
    int ok = 0;
    if (!w->has_video && !w->has_audio) return 0;
    if (avformat_alloc_output_context2(&oc, NULL, "mp4", w->path) < 0) return 0;
    AVStream *vs = w->has_video ? add_video(oc, w) : NULL;
    AVStream *as = w->has_audio ? add_audio(oc, w) : NULL;
    AVRational vtb = { 1, (int)w->timescale }, atb = { 1, (int)audio_timescale(w) };
    AVPacket *pkt = av_packet_alloc();
    if (avio_open(&oc->pb, w->path, AVIO_FLAG_WRITE) >= 0 && avformat_write_header(oc, NULL) >= 0) {
        SpoolRecord rec;
        rewind(w->spool);
        ok = 1;
        while (fread(&rec, sizeof(rec), 1, w->spool) == 1) {
            if (av_new_packet(pkt, rec.size) < 0 || fread(pkt->data, 1, rec.size, w->spool) != (size_t)rec.size) { ok = 0; break; }
            AVStream *s = rec.video ? vs : as;
            pkt->stream_index = s->index;
            pkt->dts = pkt->pts = rec.dts;
            pkt->duration = rec.dur;
            if (rec.key) pkt->flags |= AV_PKT_FLAG_KEY;
            av_packet_rescale_ts(pkt, rec.video ? vtb : atb, s->time_base);
            if (av_interleaved_write_frame(oc, pkt) < 0) ok = 0;
            av_packet_unref(pkt);
        }
        if (av_write_trailer(oc) < 0) ok = 0;
    }
    av_packet_free(&pkt);
    avio_closep(&oc->pb);
    avformat_free_context(oc);
    return ok;
}

int MP4_Close(uint32_t h, const char *p)
{
    (void)p;
    Handle *hd = handle_free(h);
    if (!hd) return 0;
    int ok = 1;
    if (hd->type == 1) {
        reader_free(hd->r);
    } else {
        ok = writer_finish(hd->w);
        writer_free(hd->w);
    }
    free(hd);
    return ok;
}
