/* Stand-in for TG_AAC.dll (the device maker's AAC encoder, not to be had): the faacEnc* functions
   Encoder_AAC calls, encoding interleaved 16-bit PCM with libavcodec's AAC encoder into ADTS
   frames of 1024 samples per channel. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <libavcodec/avcodec.h>
#include <libavutil/fifo.h>
#include "../handles.h"

typedef struct {
    AVCodecContext *ctx;
    AVFrame *frame;
    AVPacket *pkt;
    AVFifo *pcm;                /* interleaved 16-bit samples waiting for a whole frame */
    unsigned rate, channels;
} AacEnc;

/* inputSamples: samples (all channels) per block; maxOutputBytes: the largest frame it writes. */
unsigned faacEncOpen(unsigned sampleRate, unsigned numChannels, unsigned *inputSamples, unsigned *maxOutputBytes)
{
    if (numChannels < 1 || numChannels > 2 || !sampleRate) return 0;
    av_log_set_level(AV_LOG_ERROR);
    AacEnc *e = calloc(1, sizeof(AacEnc));
    e->rate = sampleRate;
    e->channels = numChannels;
    *inputSamples = 1024 * numChannels;
    *maxOutputBytes = 768 * numChannels + 7;
    return handle_new(e);
}

/* Opens the encoder with the configuration (MPEG-4 AAC-LC; bitRate is per channel). */
int faacEncSetConfiguration(unsigned h, unsigned mpegVersion, unsigned objectType, unsigned useMidSide,
                            unsigned useTns, unsigned useAdts, unsigned cutOff, unsigned bitRate)
{
    AacEnc *e = handle_get(h);
    const AVCodec *codec = avcodec_find_encoder(AV_CODEC_ID_AAC);
    if (!e || !codec || e->ctx) return 0;
    e->ctx = avcodec_alloc_context3(codec);
    e->ctx->sample_rate = e->rate;
    av_channel_layout_default(&e->ctx->ch_layout, e->channels);
    e->ctx->sample_fmt = AV_SAMPLE_FMT_FLTP;
    e->ctx->bit_rate = (int64_t)bitRate * e->channels;
    e->ctx->cutoff = cutOff;
    e->ctx->profile = FF_PROFILE_AAC_LOW;
    if (avcodec_open2(e->ctx, codec, NULL) < 0) { avcodec_free_context(&e->ctx); return 0; }
    e->frame = av_frame_alloc();
    e->frame->nb_samples = e->ctx->frame_size;
    e->frame->format = AV_SAMPLE_FMT_FLTP;
    av_channel_layout_copy(&e->frame->ch_layout, &e->ctx->ch_layout);
    av_frame_get_buffer(e->frame, 0);
    e->pkt = av_packet_alloc();
    e->pcm = av_fifo_alloc2(4096 * e->channels, sizeof(int16_t), AV_FIFO_FLAG_AUTO_GROW);
    return 1;
}

static int adts_rate_index(unsigned rate)
{
    static const unsigned rates[] = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };
    for (int i = 0; i < 13; i++) if (rates[i] == rate) return i;
    return 4;
}

/* Takes inputSamples 16-bit samples and writes the ADTS frames finished so far into outputBuffer:
   returns their byte count (0 while the encoder is still filling up), -1 on error. */
int faacEncEncode(unsigned h, const int16_t *inputBuffer, unsigned inputSamples, uint8_t *outputBuffer, unsigned outputBufferSize)
{
    AacEnc *e = handle_get(h);
    if (!e || !e->ctx) return -1;
    int ch = e->channels, n = e->ctx->frame_size, written = 0;
    int16_t s[2048 * 2];
    av_fifo_write(e->pcm, inputBuffer, inputSamples);
    while (av_fifo_can_read(e->pcm) >= (size_t)(n * ch)) {
        av_fifo_read(e->pcm, s, n * ch);
        av_frame_make_writable(e->frame);
        for (int c = 0; c < ch; c++) {
            float *d = (float *)e->frame->data[c];
            for (int i = 0; i < n; i++) d[i] = s[i * ch + c] / 32768.0f;
        }
        if (avcodec_send_frame(e->ctx, e->frame) < 0) return -1;
        while (avcodec_receive_packet(e->ctx, e->pkt) == 0) {
            unsigned len = e->pkt->size + 7;
            if (written + len <= outputBufferSize) {
                uint8_t *a = outputBuffer + written;
                int sr = adts_rate_index(e->rate);
                a[0] = 0xFF;
                a[1] = 0xF1;                           /* MPEG-4, layer 0, no CRC */
                a[2] = (1 << 6) | (sr << 2) | (ch >> 2); /* AAC-LC */
                a[3] = ((ch & 3) << 6) | (len >> 11);
                a[4] = (len >> 3) & 0xFF;
                a[5] = ((len & 7) << 5) | 0x1F;
                a[6] = 0xFC;
                memcpy(a + 7, e->pkt->data, e->pkt->size);
                written += len;
            }
            av_packet_unref(e->pkt);
        }
    }
    return written;
}

int faacEncClose(unsigned h)
{
    AacEnc *e = handle_free(h);
    if (!e) return -1;
    avcodec_free_context(&e->ctx);
    av_frame_free(&e->frame);
    av_packet_free(&e->pkt);
    av_fifo_freep2(&e->pcm);
    free(e);
    return 0;
}
