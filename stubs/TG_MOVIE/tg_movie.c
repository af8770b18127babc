/* Stand-in for TG_MOVIE.dll (the device maker's movie library, not to be had): the functions
   syredex.exe and Encoder_H264 call. Movie_* decode a movie to I420 frames at the asked size and to
   PCM at the asked rate and channels through Debian's libavformat, libavcodec, libswscale and
   libswresample; *_H264_Encoder encode I420 frames with libx264 into Annex-B access units with
   4-byte start codes and SPS/PPS before every key frame. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/fifo.h>
#include <libswscale/swscale.h>
#include <libswresample/swresample.h>
#include <x264.h>
#include "../handles.h"

typedef struct {
    AVFormatContext *fmt;
    AVCodecContext *dec[2];     /* 0 video, 1 audio */
    int idx[2];
    AVFifo *queue[2];           /* packets read for the other stream */
    int eof[2];
    AVFrame *frame;
    AVFrame *held, *ahead;      /* the frame handed out last and the one decoded after it */
    int video_end, audio_end;
    int64_t pcm_bytes;          /* audio bytes handed out since the open or the seek */
    struct SwsContext *sws;
    SwrContext *swr;
    AVFifo *pcm;                /* converted audio bytes not yet handed out */
    int width, height, channels, bits, rate;
    int64_t skip_ms;            /* frames before this time are dropped (after a seek) */
    int loaded_ms;
} Movie;

static int64_t frame_ms(Movie *m, int k, AVFrame *f)
{
    int64_t pts = f->best_effort_timestamp;
    if (pts == AV_NOPTS_VALUE) return m->skip_ms;
    return av_rescale_q(pts, m->fmt->streams[m->idx[k]]->time_base, (AVRational){1, 1000});
}

static int open_decoder(Movie *m, int k, enum AVMediaType type)
{
    const AVCodec *codec = NULL;
    int i = av_find_best_stream(m->fmt, type, -1, -1, &codec, 0);
    if (i < 0 || (m->fmt->streams[i]->disposition & AV_DISPOSITION_ATTACHED_PIC)) return 0;
    AVCodecContext *c = avcodec_alloc_context3(codec);
    avcodec_parameters_to_context(c, m->fmt->streams[i]->codecpar);
    c->pkt_timebase = m->fmt->streams[i]->time_base;
    if (avcodec_open2(c, codec, NULL) < 0) { avcodec_free_context(&c); return 0; }
    m->dec[k] = c;
    m->idx[k] = i;
    m->queue[k] = av_fifo_alloc2(64, sizeof(AVPacket *), AV_FIFO_FLAG_AUTO_GROW);
    return 1;
}

/* The next packet of stream k, queueing the other stream's packets met on the way; NULL at the end. */
static AVPacket *next_packet(Movie *m, int k)
{
    AVPacket *p;
    if (av_fifo_read(m->queue[k], &p, 1) >= 0) return p;
    p = av_packet_alloc();
    while (av_read_frame(m->fmt, p) >= 0) {
        if (p->stream_index == m->idx[k]) return p;
        int o = 1 - k;
        if (m->dec[o] && p->stream_index == m->idx[o]) {
            AVPacket *q = av_packet_clone(p);
            av_fifo_write(m->queue[o], &q, 1);
        }
        av_packet_unref(p);
    }
    av_packet_free(&p);
    return NULL;
}

/* Decodes the next frame of stream k at or after skip_ms into m->frame: 0, or -1 at the end. */
static int next_frame(Movie *m, int k)
{
    for (;;) {
        int r = avcodec_receive_frame(m->dec[k], m->frame);
        if (r == 0) {
            if (frame_ms(m, k, m->frame) + 1 < m->skip_ms) { av_frame_unref(m->frame); continue; }
            return 0;
        }
        if (r != AVERROR(EAGAIN) || m->eof[k]) return -1;
        AVPacket *p = next_packet(m, k);
        if (!p) m->eof[k] = 1;
        avcodec_send_packet(m->dec[k], p);
        av_packet_free(&p);
    }
}

static void drop_queues(Movie *m)
{
    AVPacket *p;
    for (int k = 0; k < 2; k++) {
        while (m->queue[k] && av_fifo_read(m->queue[k], &p, 1) >= 0) av_packet_free(&p);
        if (m->dec[k]) avcodec_flush_buffers(m->dec[k]);
        m->eof[k] = 0;
    }
    if (m->pcm) av_fifo_reset2(m->pcm);
    av_frame_free(&m->held);
    av_frame_free(&m->ahead);
    m->video_end = m->audio_end = 0;
    m->pcm_bytes = 0;
}

static void movie_free(Movie *m)
{
    drop_queues(m);
    for (int k = 0; k < 2; k++) { avcodec_free_context(&m->dec[k]); av_fifo_freep2(&m->queue[k]); }
    av_fifo_freep2(&m->pcm);
    av_frame_free(&m->frame);
    sws_freeContext(m->sws);
    swr_free(&m->swr);
    avformat_close_input(&m->fmt);
    free(m);
}

/* vFormat: width in bits 0-11, height in bits 12-23. aFormat: channels from bit 24, bits per sample
   in bits 16-23, rate in bits 0-15. decode_mode is taken as "both streams" whatever its value. */
unsigned Movie_Open(const char *path, unsigned vFormat, unsigned aFormat, int decode_mode, int *err)
{
    av_log_set_level(AV_LOG_ERROR);
    Movie *m = calloc(1, sizeof(Movie));
    int r = avformat_open_input(&m->fmt, path, NULL, NULL);
    if (r < 0 && strchr(path, '\\')) {         /* a Windows path: try it with slashes */
        char *p = strdup(path);
        for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
        r = avformat_open_input(&m->fmt, p, NULL, NULL);
        free(p);
    }
    if (r >= 0) r = avformat_find_stream_info(m->fmt, NULL);
    if (r < 0) { if (err) *err = r; movie_free(m); return 0; }
    m->width = vFormat & 0xFFF;
    m->height = (vFormat >> 12) & 0xFFF;
    m->channels = aFormat >> 24;
    m->bits = (aFormat >> 16) & 0xFF;
    m->rate = aFormat & 0xFFFF;
    open_decoder(m, 0, AVMEDIA_TYPE_VIDEO);
    if (open_decoder(m, 1, AVMEDIA_TYPE_AUDIO) && m->channels > 0 && m->rate > 0) {
        AVChannelLayout out;
        av_channel_layout_default(&out, m->channels);
        swr_alloc_set_opts2(&m->swr, &out, m->bits == 8 ? AV_SAMPLE_FMT_U8 : AV_SAMPLE_FMT_S16, m->rate,
                            &m->dec[1]->ch_layout, m->dec[1]->sample_fmt, m->dec[1]->sample_rate, 0, NULL);
        if (swr_init(m->swr) < 0) swr_free(&m->swr);
        m->pcm = av_fifo_alloc2(65536, 1, AV_FIFO_FLAG_AUTO_GROW);
    }
    if (!m->dec[0] && !m->dec[1]) { if (err) *err = AVERROR_STREAM_NOT_FOUND; movie_free(m); return 0; }
    m->frame = av_frame_alloc();
    if (err) *err = 0;
    return handle_new(m);
}

void Movie_Close(unsigned h)
{
    Movie *m = handle_free(h);
    if (m) movie_free(m);
}

int Movie_GetLength(unsigned h)
{
    Movie *m = handle_get(h);
    if (!m || m->fmt->duration == AV_NOPTS_VALUE) return 0;
    return (int)(m->fmt->duration / 1000);
}

void Movie_Info(unsigned h, int *vbitrate, int *fps, int *abitrate)
{
    Movie *m = handle_get(h);
    *vbitrate = *fps = *abitrate = 0;
    if (!m) return;
    if (m->dec[0]) {
        AVStream *s = m->fmt->streams[m->idx[0]];
        *vbitrate = s->codecpar->bit_rate > 0 ? (int)s->codecpar->bit_rate : (int)m->fmt->bit_rate;
        *fps = s->avg_frame_rate.den ? (int)(av_q2d(s->avg_frame_rate) + 0.5) : 0;
        if (*vbitrate <= 0 && *fps <= 0) *fps = 1;
    }
    if (m->dec[1]) *abitrate = (int)m->fmt->streams[m->idx[1]]->codecpar->bit_rate;
}

/* Seeks to the key frame before start_pos and drops what comes before it: returns start_pos. */
int Movie_Seek(unsigned h, int start_pos)
{
    Movie *m = handle_get(h);
    if (!m) return 0;
    av_seek_frame(m->fmt, -1, (int64_t)start_pos * 1000, AVSEEK_FLAG_BACKWARD);
    drop_queues(m);
    m->skip_ms = start_pos;
    return start_pos;
}

/* The frame after the one handed out last, decoded ahead: NULL at the end. */
static AVFrame *peek(Movie *m)
{
    if (!m->ahead && !m->video_end) {
        if (next_frame(m, 0) < 0) m->video_end = 1;
        else { m->ahead = av_frame_clone(m->frame); av_frame_unref(m->frame); }
    }
    return m->ahead;
}

static int advance(Movie *m)
{
    if (!peek(m)) return 0;
    av_frame_free(&m->held);
    m->held = m->ahead;
    m->ahead = NULL;
    return 1;
}

/* Decodes into pbuffV as I420 (luma rows padded to 4 bytes, chroma planes half that width by half
   the height rounded up) the frame shown at m_time ms, or with -1 the frame due at the position the
   audio has been read to (the next frame once there is no more audio), so that frames are dropped
   or repeated to follow the caller's frame rate: returns its size, or -1 at the end. */
int Movie_GetVideoData(unsigned h, uint8_t *pbuffV, int m_time, uint8_t *pStopOn, int max_delay_time)
{
    Movie *m = handle_get(h);
    int64_t t = m_time;
    if (m && t < 0 && m->swr && !m->audio_end)
        t = m->skip_ms + m->pcm_bytes * 1000 / (m->rate * m->channels * (m->bits == 8 ? 1 : 2));
    int ok = m && m->dec[0];
    if (ok && (t < 0 || !m->held)) ok = advance(m);
    while (ok && t >= 0 && peek(m) && frame_ms(m, 0, m->ahead) <= t) advance(m);
    if (!ok) {
        if (pStopOn) *pStopOn = 1;
        return -1;
    }
    int w = m->width, hh = m->height, ys = (w + 3) & ~3, cs = ys / 2, ch = (hh + 1) / 2;
    AVFrame *f = m->held;
    m->sws = sws_getCachedContext(m->sws, f->width, f->height, f->format, w, hh, AV_PIX_FMT_YUV420P,
                                  SWS_BILINEAR, NULL, NULL, NULL);
    uint8_t *dst[3] = { pbuffV, pbuffV + ys * hh, pbuffV + ys * hh + cs * ch };
    int stride[3] = { ys, cs, cs };
    sws_scale(m->sws, (const uint8_t * const *)f->data, f->linesize, 0, f->height, dst, stride);
    return ys * hh + 2 * cs * ch;
}

/* Fills pbuffA with up to audio_need_asize bytes of PCM: returns the count, 0 at the end. */
int Movie_GetAudioData(unsigned h, uint8_t *pbuffA, int audio_need_asize, uint8_t *pStopOn,
                       int max_delay_time, int *p_loaded_time)
{
    Movie *m = handle_get(h);
    if (!m || !m->swr) return 0;
    int bps = m->channels * (m->bits == 8 ? 1 : 2);
    while ((int)av_fifo_can_read(m->pcm) < audio_need_asize) {
        int got = next_frame(m, 1), n;
        uint8_t *out;
        if (got == 0) {
            m->loaded_ms = (int)frame_ms(m, 1, m->frame);
            n = swr_get_out_samples(m->swr, m->frame->nb_samples);
            av_samples_alloc(&out, NULL, m->channels, n, m->bits == 8 ? AV_SAMPLE_FMT_U8 : AV_SAMPLE_FMT_S16, 1);
            n = swr_convert(m->swr, &out, n, (const uint8_t **)m->frame->extended_data, m->frame->nb_samples);
            av_frame_unref(m->frame);
        } else {
            n = swr_get_out_samples(m->swr, 0);
            if (n <= 0) break;
            av_samples_alloc(&out, NULL, m->channels, n, m->bits == 8 ? AV_SAMPLE_FMT_U8 : AV_SAMPLE_FMT_S16, 1);
            n = swr_convert(m->swr, &out, n, NULL, 0);
        }
        if (n > 0) av_fifo_write(m->pcm, out, n * bps);
        av_freep(&out);
        if (got < 0 && n <= 0) break;
    }
    int n = av_fifo_can_read(m->pcm);
    if (n > audio_need_asize) n = audio_need_asize;
    if (n > 0) av_fifo_read(m->pcm, pbuffA, n);
    else m->audio_end = 1;
    if (n <= 0 && pStopOn) *pStopOn = 1;
    m->pcm_bytes += n;
    if (p_loaded_time) *p_loaded_time = m->loaded_ms;
    return n;
}

typedef struct {
    x264_t *enc;
    x264_picture_t pic;
    int width, height;
} H264Enc;

unsigned Open_H264_Encoder(int width, int height, int fps, int bitrate, int keyframecycle, const char *profile)
{
    x264_param_t p;
    if (x264_param_default_preset(&p, "veryfast", "zerolatency") < 0) return 0;
    p.i_width = width;
    p.i_height = height;
    p.i_csp = X264_CSP_I420;
    p.i_fps_num = fps > 0 ? fps : 30;
    p.i_fps_den = 1;
    p.i_keyint_max = keyframecycle > 0 ? keyframecycle : p.i_fps_num * 2;
    p.i_threads = 1;            /* one slice a frame: a frame is one sample in the MP4 and TS pieces */
    p.rc.i_rc_method = X264_RC_ABR;
    p.rc.i_bitrate = bitrate > 1000 ? bitrate / 1000 : 300;
    p.b_repeat_headers = 1;
    p.b_annexb = 0;             /* length prefixes, turned into 4-byte start codes below */
    p.i_log_level = X264_LOG_ERROR;
    if (x264_param_apply_profile(&p, profile && *profile ? (strcasecmp(profile, "BASELINE") ? "main" : "baseline") : "baseline") < 0)
        return 0;
    H264Enc *e = calloc(1, sizeof(H264Enc));
    e->enc = x264_encoder_open(&p);
    if (!e->enc) { free(e); return 0; }
    x264_picture_init(&e->pic);
    e->width = width;
    e->height = height;
    return handle_new(e);
}

/* Encodes one I420 frame (laid out as Movie_GetVideoData writes it): returns the byte count of the
   access unit written to pOutBuffer, 0 when the encoder gave nothing. */
int Run_H264_Encoder(unsigned h, uint8_t *src, uint8_t *pOutBuffer)
{
    H264Enc *e = handle_get(h);
    if (!e) return 0;
    int ys = (e->width + 3) & ~3, cs = ys / 2, ch = (e->height + 1) / 2;
    x264_picture_t out;
    x264_nal_t *nals;
    int nnal, size = 0;
    e->pic.img.i_csp = X264_CSP_I420;
    e->pic.img.i_plane = 3;
    e->pic.img.plane[0] = src;
    e->pic.img.plane[1] = src + ys * e->height;
    e->pic.img.plane[2] = src + ys * e->height + cs * ch;
    e->pic.img.i_stride[0] = ys;
    e->pic.img.i_stride[1] = e->pic.img.i_stride[2] = cs;
    e->pic.i_pts++;
    if (x264_encoder_encode(e->enc, &nals, &nnal, &e->pic, &out) < 0) return 0;
    for (int i = 0; i < nnal; i++) {
        memcpy(pOutBuffer + size, nals[i].p_payload, nals[i].i_payload);
        memcpy(pOutBuffer + size, "\0\0\0\1", 4);
        size += nals[i].i_payload;
    }
    return size;
}

void Close_H264_Encoder(unsigned h)
{
    H264Enc *e = handle_free(h);
    if (!e) return;
    x264_encoder_close(e->enc);
    free(e);
}
