/* Shared internals of Media.Native (not part of the ABI). */
#ifndef MEDIA_NATIVE_INTERNAL_H
#define MEDIA_NATIVE_INTERNAL_H

#include "media_native.h"
#include <pthread.h>
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libavutil/display.h>
#include <libswscale/swscale.h>
#include <libswresample/swresample.h>

void mn_init(mn_log_fn log);
int32_t mn_error(int averror);
/* Delivered PixelFormat of a decoded video format, and the FFmpeg format it is delivered in. */
int32_t mn_pf_from_av(enum AVPixelFormat format, enum AVPixelFormat *delivered);
enum AVPixelFormat mn_av_from_pf(int32_t pf);
int mn_planes(int32_t pf);
/* Converts src into dst (format, width, height set; buffer allocated if missing) keeping the range. */
int32_t mn_convert(struct SwsContext **sws, const AVFrame *src, AVFrame *dst);
int32_t mn_gamma_from_av(enum AVColorTransferCharacteristic trc, int image);
int32_t mn_color_from_av(enum AVColorPrimaries primaries);
/* Side data of a stream (FFmpeg 7 moved it into codecpar). */
const uint8_t *mn_side_data(AVStream *st, enum AVPacketSideDataType type);

#endif
