/*
 * Stand-in for FF_MPEG.DLL, the maker's H.264 decoder library (see README, "Stand-ins").
 * Only the functions Decoder_H264.cs calls: LibAVCodec_Open reads the stream description of a
 * movie file, LibAVCodec_GetVideoDataEx decodes one NAL unit (with start code) and writes the
 * picture into the caller's buffer as 24-bit BGR rows (vFormat 0, rows padded to 4 bytes) or as
 * I420 (vFormat 0xC000000, luma rows of the width rounded up to 4). The work is done by
 * libavformat, libavcodec and libswscale. Handles are slots of handles.h, as the callers keep
 * them in a 32-bit value.
 */
#include <stdint.h>
#include <string.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libavutil/imgutils.h>
#include "../handles.h"

#define FORMAT_I420 0xC000000

typedef struct {
    AVCodecContext *ctx;
    AVFrame *frame;
    AVPacket *pkt;
    struct SwsContext *sws;
    int width, height, vformat;
} Decoder;

static void decoder_free(Decoder *d)
{
    if (d == NULL) return;
    sws_freeContext(d->sws);
    av_packet_free(&d->pkt);
    av_frame_free(&d->frame);
    avcodec_free_context(&d->ctx);
    free(d);
}

uint32_t LibAVCodec_Open(const char *file, int aFormat, int vFormat)
{
    AVFormatContext *fmt = NULL;
    Decoder *d = NULL;
    uint32_t h = 0;
    int s;
    (void)aFormat;
    if (file == NULL || avformat_open_input(&fmt, file, NULL, NULL) < 0) return 0;
    if (avformat_find_stream_info(fmt, NULL) < 0) goto done;
    s = av_find_best_stream(fmt, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
    if (s < 0) goto done;
    const AVCodec *codec = avcodec_find_decoder(fmt->streams[s]->codecpar->codec_id);
    if (codec == NULL) goto done;
    d = calloc(1, sizeof(Decoder));
    d->ctx = avcodec_alloc_context3(codec);
    avcodec_parameters_to_context(d->ctx, fmt->streams[s]->codecpar);
    d->ctx->thread_count = 1;
    if (avcodec_open2(d->ctx, codec, NULL) < 0) {
        avcodec_free_context(&d->ctx);
        free(d);
        goto done;
    }
    d->frame = av_frame_alloc();
    d->pkt = av_packet_alloc();
    d->width = fmt->streams[s]->codecpar->width;
    d->height = fmt->streams[s]->codecpar->height;
    d->vformat = vFormat;
    h = handle_new(d);
    if (h == 0) decoder_free(d);
done:
    avformat_close_input(&fmt);
    return h;
}

void LibAVCodec_Close(uint32_t h)
{
    decoder_free(handle_free(h));
}

/* Width in the low 12 bits, height in the next 12. */
int LibAVCodec_GetVideoFormat(uint32_t h)
{
    Decoder *d = handle_get(h);
    if (d == NULL) return 0;
    return ((d->height & 0xFFF) << 12) | (d->width & 0xFFF);
}

static int put_picture(Decoder *d, AVFrame *f, uint8_t *out, int outsize)
{
    uint8_t *dst[4] = { 0 };
    int stride[4] = { 0 };
    int w = d->width, h = d->height;
    enum AVPixelFormat pf;
    if (d->vformat == FORMAT_I420) {
        int nw = (w + 3) & ~3;
        int ysize = nw * h, csize = (nw / 2) * ((h + 1) / 2);
        if (ysize + 2 * csize > outsize) return 0;
        dst[0] = out; dst[1] = out + ysize; dst[2] = out + ysize + csize;
        stride[0] = nw; stride[1] = stride[2] = nw / 2;
        pf = AV_PIX_FMT_YUV420P;
    } else {
        int bs = w * 3 % 4 == 0 ? w * 3 : w * 3 + (4 - w * 3 % 4);
        if (bs * h > outsize) return 0;
        dst[0] = out; stride[0] = bs;
        pf = AV_PIX_FMT_BGR24;
    }
    d->sws = sws_getCachedContext(d->sws, f->width, f->height, f->format, w, h, pf,
                                  SWS_BILINEAR, NULL, NULL, NULL);
    if (d->sws == NULL) return 0;
    sws_scale(d->sws, (const uint8_t *const *)f->data, f->linesize, 0, f->height, dst, stride);
    return 1;
}

/* Returns 0 when the unit could not be decoded, 1 when it was taken, 2 when a picture was
 * written into vbuff. */
int LibAVCodec_GetVideoDataEx(uint32_t h, uint8_t *vbuff, int *vbuffsize, int msec,
                              const uint8_t *buff, int *buffsize)
{
    Decoder *d = handle_get(h);
    int ret = 1;
    (void)msec;
    if (d == NULL || buff == NULL || buffsize == NULL || *buffsize <= 0) return 0;
    if (av_new_packet(d->pkt, *buffsize) < 0) return 0;
    memcpy(d->pkt->data, buff, *buffsize);
    int r = avcodec_send_packet(d->ctx, d->pkt);
    av_packet_unref(d->pkt);
    if (r < 0 && r != AVERROR(EAGAIN)) return 0;
    while (avcodec_receive_frame(d->ctx, d->frame) == 0) {
        if (vbuff != NULL && vbuffsize != NULL && put_picture(d, d->frame, vbuff, *vbuffsize))
            ret = 2;
        av_frame_unref(d->frame);
    }
    return ret;
}
