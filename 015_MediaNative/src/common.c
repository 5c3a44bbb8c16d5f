/* Initialisation, logging and the mappings between FFmpeg and the C# enums. */
#include "internal.h"
#include <errno.h>
#include <stdio.h>
#include <libavutil/pixdesc.h>

static mn_log_fn log_handler;
static pthread_once_t init_once = PTHREAD_ONCE_INIT;

static void log_callback(void *avcl, int level, const char *fmt, va_list vl)
{
	mn_log_fn log = log_handler;
	if (!log || level > av_log_get_level())
		return;
	char line[1024];
	int prefix = 1;
	av_log_format_line2(avcl, level, fmt, vl, line, sizeof line, &prefix);
	log(line);
}

static void init(void)
{
	av_log_set_level(AV_LOG_WARNING);
	av_log_set_callback(log_callback);
}

void mn_init(mn_log_fn log)
{
	pthread_once(&init_once, init);
	if (log)
		log_handler = log;
}

MN_API void Api_Init(mn_log_fn log)
{
	mn_init(log);
}

/* The monitor's colour space is the window system's business; nothing to do on Linux. */
MN_API void Window_SetColorGammaSpace(intptr_t window, int32_t color_space, int32_t gamma_space)
{
	(void)window, (void)color_space, (void)gamma_space;
}

int32_t mn_error(int e)
{
	switch (e) {
	case 0: return MN_OK;
	case AVERROR(ENOENT): return MN_FILE_NOT_FOUND;
	case AVERROR(EACCES): case AVERROR(EPERM): return MN_FILE_ACCESS_ERROR;
	case AVERROR(EISDIR): case AVERROR(ENOTDIR): return MN_BAD_PATH;
	case AVERROR(ENOMEM): return MN_FRAME_ALLOCATION_FAILED;
	case AVERROR_INVALIDDATA: return MN_BAD_FILE;
	case AVERROR_DEMUXER_NOT_FOUND: case AVERROR_MUXER_NOT_FOUND: return MN_UNRECOGNIZED_CONTAINER;
	case AVERROR_DECODER_NOT_FOUND: case AVERROR_ENCODER_NOT_FOUND: return MN_CODEC_UNSUPPORTED;
	default: return MN_IO_ERROR;
	}
}

static const enum AVPixelFormat pf_av[] = {
	[MN_PF_BGRA8] = AV_PIX_FMT_BGRA, [MN_PF_RGBA8] = AV_PIX_FMT_RGBA, [MN_PF_RGBA16] = AV_PIX_FMT_RGBA64LE,
	[MN_PF_P010] = AV_PIX_FMT_P010LE, [MN_PF_NV12] = AV_PIX_FMT_NV12, [MN_PF_Y210] = AV_PIX_FMT_Y210LE,
	[MN_PF_P210] = AV_PIX_FMT_P210LE, [MN_PF_P416] = AV_PIX_FMT_P416LE,
	[MN_PF_YUV420P] = AV_PIX_FMT_YUV420P, [MN_PF_YUV422P] = AV_PIX_FMT_YUV422P,
	[MN_PF_YUV420P10] = AV_PIX_FMT_YUV420P10LE, [MN_PF_YUV422P10] = AV_PIX_FMT_YUV422P10LE,
	[MN_PF_YUV444P12] = AV_PIX_FMT_YUV444P12LE,
};

/* Y416 and V216 have no FFmpeg 5.1 format: they are never delivered or accepted. */
enum AVPixelFormat mn_av_from_pf(int32_t pf)
{
	if (pf < MN_PF_BGRA8 || pf > MN_PF_YUV444P12 || pf == MN_PF_Y416 || pf == MN_PF_V216)
		return AV_PIX_FMT_NONE;
	return pf_av[pf];
}

int mn_planes(int32_t pf)
{
	switch (pf) {
	case MN_PF_P010: case MN_PF_NV12: case MN_PF_P210: case MN_PF_P416: return 2;
	case MN_PF_YUV420P: case MN_PF_YUV422P: case MN_PF_YUV420P10: case MN_PF_YUV422P10: case MN_PF_YUV444P12: return 3;
	default: return 1;
	}
}

/* Source chroma and depth are kept; anything without a direct match goes to the nearest delivered format. */
int32_t mn_pf_from_av(enum AVPixelFormat f, enum AVPixelFormat *delivered)
{
	*delivered = f;
	if (f == AV_PIX_FMT_YUVJ420P) return MN_PF_YUV420P;
	if (f == AV_PIX_FMT_YUVJ422P) return MN_PF_YUV422P;
	for (int32_t pf = MN_PF_BGRA8; pf <= MN_PF_YUV444P12 && f != AV_PIX_FMT_NONE; pf++)
		if (mn_av_from_pf(pf) == f)
			return pf;
	const AVPixFmtDescriptor *d = av_pix_fmt_desc_get(f);
	int32_t pf = MN_PF_YUV420P;
	if (d && (d->flags & AV_PIX_FMT_FLAG_RGB))
		pf = d->comp[0].depth > 8 ? MN_PF_RGBA16 : MN_PF_RGBA8;
	else if (d && d->log2_chroma_w == 0 && d->nb_components > 1)
		pf = MN_PF_YUV444P12;
	else if (d && d->log2_chroma_w == 1 && d->log2_chroma_h == 0)
		pf = d->comp[0].depth > 8 ? MN_PF_YUV422P10 : MN_PF_YUV422P;
	else if (d && d->comp[0].depth > 8)
		pf = MN_PF_YUV420P10;
	*delivered = mn_av_from_pf(pf);
	return pf;
}

int32_t mn_convert(struct SwsContext **sws, const AVFrame *src, AVFrame *dst)
{
	if ((!dst->buf[0] && av_frame_get_buffer(dst, 0) < 0) || av_frame_make_writable(dst) < 0)
		return MN_FRAME_ALLOCATION_FAILED;
	*sws = sws_getCachedContext(*sws, src->width, src->height, src->format, dst->width, dst->height,
		dst->format, SWS_BICUBIC | SWS_ACCURATE_RND | SWS_FULL_CHR_H_INT, NULL, NULL, NULL);
	if (!*sws)
		return MN_UNSUPPORTED_PIXEL_FORMAT;
	int full = src->color_range == AVCOL_RANGE_JPEG || src->format == AV_PIX_FMT_YUVJ420P ||
		src->format == AV_PIX_FMT_YUVJ422P || src->format == AV_PIX_FMT_YUVJ444P;
	const int *coefficients = sws_getCoefficients(src->colorspace == AVCOL_SPC_BT2020_NCL ? SWS_CS_BT2020 :
		src->colorspace == AVCOL_SPC_BT709 ? SWS_CS_ITU709 : SWS_CS_DEFAULT);
	sws_setColorspaceDetails(*sws, coefficients, full, coefficients, full, 0, 1 << 16, 1 << 16);
	sws_scale(*sws, (const uint8_t *const *)src->data, src->linesize, 0, src->height, dst->data, dst->linesize);
	dst->color_range = src->color_range;
	return MN_OK;
}

int32_t mn_gamma_from_av(enum AVColorTransferCharacteristic trc, int image)
{
	switch (trc) {
	case AVCOL_TRC_ARIB_STD_B67: return MN_GAMMA_REC2020HLG;
	case AVCOL_TRC_IEC61966_2_1: return MN_GAMMA_SRGB;
	case AVCOL_TRC_BT709: case AVCOL_TRC_SMPTE170M: case AVCOL_TRC_BT2020_10: case AVCOL_TRC_BT2020_12:
	case AVCOL_TRC_GAMMA22: case AVCOL_TRC_GAMMA28: return MN_GAMMA_REC709;
	default: return image ? MN_GAMMA_SRGB : MN_GAMMA_REC709;
	}
}

int32_t mn_color_from_av(enum AVColorPrimaries p)
{
	switch (p) {
	case AVCOL_PRI_BT2020: return MN_COLOR_REC2020;
	case AVCOL_PRI_SMPTE431: case AVCOL_PRI_SMPTE432: return MN_COLOR_P3;
	default: return MN_COLOR_REC709;
	}
}

const uint8_t *mn_side_data(AVStream *st, enum AVPacketSideDataType type)
{
#if LIBAVFORMAT_VERSION_MAJOR >= 61
	const AVPacketSideData *sd = av_packet_side_data_get(st->codecpar->coded_side_data,
		st->codecpar->nb_coded_side_data, type);
	return sd ? sd->data : NULL;
#else
	return av_stream_get_side_data(st, type, NULL);
#endif
}
