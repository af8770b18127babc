/* Stand-in for lib\TgCap.exe (the device maker's camera capture program, not to be had) and for
   the camera itself: started as WebCam starts it, `TgCap.exe "encodepath=DIR" bitrate=N fps=N`, it
   encodes a synthetic moving picture with libx264 and writes each frame, one Annex-B access unit
   with 4-byte start codes, as DIR\enc.NNNNNNN (7 digits from 0), in real time, until it is closed,
   its folder is removed or the program that started it is gone. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <x264.h>

#define W 320
#define H 240

int main(int argc, char **argv)
{
    char dir[4096] = "";
    int bitrate = 100000, fps = 15;
    for (int i = 1; i < argc; i++) {
        if (!strncmp(argv[i], "encodepath=", 11)) snprintf(dir, sizeof dir, "%s", argv[i] + 11);
        else if (!strncmp(argv[i], "bitrate=", 8)) bitrate = atoi(argv[i] + 8);
        else if (!strncmp(argv[i], "fps=", 4)) fps = atoi(argv[i] + 4);
    }
    for (char *c = dir; *c; c++) if (*c == '\\') *c = '/';
    if (!*dir || fps <= 0) { fprintf(stderr, "usage: TgCap \"encodepath=DIR\" bitrate=N fps=N\n"); return 1; }

    x264_param_t p;
    x264_param_default_preset(&p, "veryfast", "zerolatency");
    p.i_width = W;
    p.i_height = H;
    p.i_csp = X264_CSP_I420;
    p.i_fps_num = fps;
    p.i_fps_den = 1;
    p.i_keyint_max = fps;
    p.i_threads = 1;            /* one slice a frame: a frame is one sample in the MP4 and TS pieces */
    p.rc.i_rc_method = X264_RC_ABR;
    p.rc.i_bitrate = bitrate / 1000 > 0 ? bitrate / 1000 : 100;
    p.b_repeat_headers = 1;
    p.b_annexb = 0;             /* length prefixes, turned into 4-byte start codes below */
    p.i_log_level = X264_LOG_ERROR;
    x264_param_apply_profile(&p, "baseline");
    x264_t *enc = x264_encoder_open(&p);
    x264_picture_t pic, out;
    if (!enc || x264_picture_alloc(&pic, X264_CSP_I420, W, H) < 0) return 1;

    pid_t parent = getppid();
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (long n = 0, frame = 0; getppid() == parent; frame++) {
        /* Diagonal stripes moving right, a square moving down, colours turning slowly. */
        int top = (frame * 4) % H;
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                pic.img.plane[0][y * pic.img.i_stride[0] + x] = (x >= 140 && x < 180 && y >= top && y < top + 40)
                    ? 235 : 16 + ((x - y + frame * 6) & 63) * 3;
        for (int y = 0; y < H / 2; y++)
            for (int x = 0; x < W / 2; x++) {
                pic.img.plane[1][y * pic.img.i_stride[1] + x] = 128 + ((frame + x) & 63) - 32;
                pic.img.plane[2][y * pic.img.i_stride[2] + x] = 128 + ((frame + y) & 63) - 32;
            }
        pic.i_pts = frame;
        x264_nal_t *nals;
        int nnal;
        if (x264_encoder_encode(enc, &nals, &nnal, &pic, &out) > 0) {
            char path[4200];
            snprintf(path, sizeof path, "%s/enc.%07ld", dir, n++);
            FILE *f = fopen(path, "wb");
            if (!f) break;      /* the folder is gone: WebCam has closed */
            for (int i = 0; i < nnal; i++) {
                fwrite("\0\0\0\1", 1, 4, f);
                fwrite(nals[i].p_payload + 4, 1, nals[i].i_payload - 4, f);
            }
            fclose(f);
        }
        next.tv_nsec += 1000000000L / fps;
        if (next.tv_nsec >= 1000000000L) { next.tv_sec++; next.tv_nsec -= 1000000000L; }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
    }
    x264_picture_clean(&pic);
    x264_encoder_close(enc);
    return 0;
}
