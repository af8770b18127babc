/*
 * Stand-in for TG_FAAD.dll, the maker's AAC decoder library (see README, "Stand-ins").
 * Only the functions AAC_Decoder.cs calls: RunAacDecoder takes ADTS frames and writes the
 * decoded samples as interleaved signed 16-bit PCM; GetAacFormat gives the channel count in
 * bits 24 and up and the sample rate in the low 16 bits. The work is done by libavcodec.
 * Handles are slots of handles.h, as the callers keep them in a 32-bit value.
 */
#include <stdint.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include "../handles.h"

typedef struct {
    AVCodecContext *ctx;
    AVCodecParserContext *parser;
    AVFrame *frame;
    AVPacket *pkt;
    int out_max;
} AacDecoder;

static void decoder_free(AacDecoder *d)
{
    if (d == NULL) return;
    av_parser_close(d->parser);
    av_packet_free(&d->pkt);
    av_frame_free(&d->frame);
    avcodec_free_context(&d->ctx);
    free(d);
}

uint32_t OpenAacDecoder(const char *fname, int out_buffer_max)
{
    uint32_t h;
    (void)fname;
    const AVCodec *codec = avcodec_find_decoder(AV_CODEC_ID_AAC);
    if (codec == NULL) return 0;
    AacDecoder *d = calloc(1, sizeof(AacDecoder));
    d->ctx = avcodec_alloc_context3(codec);
    if (avcodec_open2(d->ctx, codec, NULL) < 0) {
        decoder_free(d);
        return 0;
    }
    d->parser = av_parser_init(AV_CODEC_ID_AAC);
    d->frame = av_frame_alloc();
    d->pkt = av_packet_alloc();
    d->out_max = out_buffer_max;
    h = handle_new(d);
    if (h == 0) decoder_free(d);
    return h;
}

void CloseAacDecoder(uint32_t h)
{
    decoder_free(handle_free(h));
}

static int16_t to_s16(float v)
{
    if (v > 1.0f) v = 1.0f;
    if (v < -1.0f) v = -1.0f;
    return (int16_t)(v * 32767.0f);
}

/* Writes the frame's samples as interleaved 16-bit PCM at out, returns the bytes written. */
static int put_samples(AVFrame *f, uint8_t *out, int room)
{
    int ch = f->ch_layout.nb_channels, n = f->nb_samples, i, c;
    int16_t *o = (int16_t *)out;
    if (n * ch * 2 > room) n = room / (ch * 2);
    for (i = 0; i < n; i++)
        for (c = 0; c < ch; c++) {
            switch (f->format) {
            case AV_SAMPLE_FMT_FLTP: *o++ = to_s16(((float *)f->extended_data[c])[i]); break;
            case AV_SAMPLE_FMT_FLT: *o++ = to_s16(((float *)f->data[0])[i * ch + c]); break;
            case AV_SAMPLE_FMT_S16P: *o++ = ((int16_t *)f->extended_data[c])[i]; break;
            default: *o++ = ((int16_t *)f->data[0])[i * ch + c]; break;
            }
        }
    return n * ch * 2;
}

int RunAacDecoder(uint32_t h, const uint8_t *inbuffer, int in_size, uint8_t *out_buffer, int out_size)
{
    AacDecoder *d = handle_get(h);
    int written = 0;
    if (d == NULL || inbuffer == NULL || out_buffer == NULL) return 0;
    while (in_size > 0) {
        uint8_t *data = NULL;
        int size = 0;
        int used = av_parser_parse2(d->parser, d->ctx, &data, &size, inbuffer, in_size,
                                    AV_NOPTS_VALUE, AV_NOPTS_VALUE, 0);
        if (used < 0) break;
        inbuffer += used;
        in_size -= used;
        if (size == 0) {
            if (used == 0) break;
            continue;
        }
        if (av_new_packet(d->pkt, size) < 0) break;
        memcpy(d->pkt->data, data, size);
        int r = avcodec_send_packet(d->ctx, d->pkt);
        av_packet_unref(d->pkt);
        if (r < 0) continue;
        while (avcodec_receive_frame(d->ctx, d->frame) == 0) {
            written += put_samples(d->frame, out_buffer + written, out_size - written);
            av_frame_unref(d->frame);
        }
    }
    return written;
}

int GetAacFormat(uint32_t h)
{
    AacDecoder *d = handle_get(h);
    if (d == NULL) return 0;
    return (d->ctx->ch_layout.nb_channels << 24) | (d->ctx->sample_rate & 0xffff);
}
