/* Writer: software encoders (libx264, libx265, prores_ks, aac, pcm) into the muxer the extension names. */
#include "internal.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavutil/audio_fifo.h>
#include <libavutil/opt.h>

struct MediaWriter {
	pthread_mutex_t lock;
	mn_option_fn option; /* lives with the C# writer */
	AVFormatContext *fmt;
	int32_t video_codec, audio_codec;
	const AVCodec *vc, *ac;
	AVCodecContext *venc, *aenc;
	AVStream *vst, *ast;
	AVPacket *pkt;
	AVFrame *in, *conv; /* the frame C# fills, and its conversion to the encoder's format */
	struct SwsContext *sws;
	SwrContext *swr;
	AVAudioFifo *fifo;
	AVFrame *aframe;
	uint8_t **abuf;
	int abuf_cap;
	int64_t vpts, apts;
	int header, finalized;
};

static int opt(MediaWriter *w, const char *key) { return w->option ? w->option(key) : -1; }

static const char *video_encoder(int32_t codec)
{
	if (codec == MN_CODEC_H264) return "libx264";
	if (codec == MN_CODEC_H265) return "libx265";
	return codec >= MN_CODEC_PRORES422PROXY && codec <= MN_CODEC_PRORES4444XQ ? "prores_ks" : NULL;
}

static const char *audio_encoder(MediaWriter *w)
{
	if (w->audio_codec == MN_CODEC_AAC)
		return "aac";
	if (w->audio_codec != MN_CODEC_LPCM)
		return NULL;
	int bits = opt(w, "lpcm-sample-format");
	return bits == 16 ? "pcm_s16le" : bits == 24 ? "pcm_s24le" : "pcm_f32le";
}

MN_API MediaWriter *MediaWriter_Create(const char *path, int32_t video_codec, int32_t audio_codec,
	mn_option_fn option, int32_t *error, mn_log_fn log)
{
	int32_t unused;
	mn_init(log);
	error = error ? error : &unused;
	MediaWriter *w = calloc(1, sizeof *w);
	if (!w) {
		*error = MN_FRAME_ALLOCATION_FAILED;
		return NULL;
	}
	pthread_mutex_init(&w->lock, NULL);
	w->option = option;
	w->video_codec = video_codec;
	w->audio_codec = audio_codec;
	const char *vname = video_encoder(video_codec), *aname = audio_encoder(w);
	int e = path ? avformat_alloc_output_context2(&w->fmt, NULL, NULL, path) : AVERROR(EINVAL);
	*error = e < 0 || !w->fmt ? MN_UNRECOGNIZED_CONTAINER : MN_OK;
	/* the muxer must take the codecs: not LPCM in MP4 nor ProRes in MP4 */
	if (!*error && (!vname || !(w->vc = avcodec_find_encoder_by_name(vname)) ||
		!avformat_query_codec(w->fmt->oformat, w->vc->id, FF_COMPLIANCE_NORMAL)))
		*error = MN_CODEC_UNSUPPORTED;
	if (!*error && aname && (!(w->ac = avcodec_find_encoder_by_name(aname)) ||
		!avformat_query_codec(w->fmt->oformat, w->ac->id, FF_COMPLIANCE_NORMAL)))
		*error = MN_CODEC_UNSUPPORTED;
	if (!*error && !(w->pkt = av_packet_alloc()))
		*error = MN_FRAME_ALLOCATION_FAILED;
	if (!*error && (e = avio_open(&w->fmt->pb, path, AVIO_FLAG_WRITE)) < 0)
		*error = e == AVERROR(ENOENT) ? MN_BAD_PATH : mn_error(e);
	if (*error) {
		Writer_Destroy(w);
		return NULL;
	}
	return w;
}

static void free_video(MediaWriter *w)
{
	avcodec_free_context(&w->venc);
	av_frame_free(&w->in);
	av_frame_free(&w->conv);
	sws_freeContext(w->sws);
	w->sws = NULL;
}

MN_API void Writer_Destroy(MediaWriter *w)
{
	if (!w)
		return;
	free_video(w);
	avcodec_free_context(&w->aenc);
	swr_free(&w->swr);
	av_audio_fifo_free(w->fifo);
	av_frame_free(&w->aframe);
	if (w->abuf)
		av_freep(&w->abuf[0]);
	av_freep(&w->abuf);
	av_packet_free(&w->pkt);
	if (w->fmt)
		avio_closep(&w->fmt->pb);
	avformat_free_context(w->fmt);
	pthread_mutex_destroy(&w->lock);
	free(w);
}

MN_API int32_t Writer_EncoderPrepared(MediaWriter *w) { return w && w->venc; }
MN_API int32_t Writer_HardwareVideoEncoder(MediaWriter *w) { (void)w; return MN_ACCEL_NONE; }

MN_API void Writer_ResetEncoder(MediaWriter *w)
{
	if (!w)
		return;
	pthread_mutex_lock(&w->lock);
	if (!w->header)
		free_video(w);
	pthread_mutex_unlock(&w->lock);
}

/* The format the C# fills for a codec, bit depth and chroma, and the encoder's format. */
static int32_t video_formats(MediaWriter *w, enum AVPixelFormat *encoder_format)
{
	int depth = opt(w, "bit-depth"), chroma = opt(w, "chroma-format");
	if (w->video_codec == MN_CODEC_H265 && depth > 8) {
		*encoder_format = chroma == MN_CHROMA_YUV422 ? AV_PIX_FMT_YUV422P10LE : AV_PIX_FMT_YUV420P10LE;
		return chroma == MN_CHROMA_YUV422 ? MN_PF_YUV422P10 : MN_PF_YUV420P10;
	}
	if (w->video_codec == MN_CODEC_PRORES4444 || w->video_codec == MN_CODEC_PRORES4444XQ) {
		*encoder_format = AV_PIX_FMT_YUV444P10LE;
		return MN_PF_P416;
	}
	if (w->video_codec >= MN_CODEC_PRORES422PROXY && w->video_codec <= MN_CODEC_PRORES422HQ) {
		*encoder_format = AV_PIX_FMT_YUV422P10LE;
		return MN_PF_YUV422P10;
	}
	*encoder_format = AV_PIX_FMT_YUV420P;
	return MN_PF_YUV420P;
}

static enum AVColorTransferCharacteristic trc_of(int gamma)
{
	return gamma == MN_GAMMA_REC709 ? AVCOL_TRC_BT709 : gamma == MN_GAMMA_REC2020HLG ? AVCOL_TRC_ARIB_STD_B67
		: gamma == MN_GAMMA_SRGB ? AVCOL_TRC_IEC61966_2_1 : AVCOL_TRC_UNSPECIFIED;
}

/* Full range where the C# transfer writes full range (Correction.Extensions.IsFullRange). */
static int full_range(int gamma)
{
	switch (gamma) {
	case MN_GAMMA_UNKNOWN: case MN_GAMMA_SRGB: case MN_GAMMA_LOG3G10: case MN_GAMMA_FILMGEN5:
	case MN_GAMMA_SLOG3: case MN_GAMMA_CLOG2: case MN_GAMMA_FILMGEN1: return 1;
	default: return 0;
	}
}

static void set_display_matrix(AVStream *st, int orientation)
{
	/* clockwise degrees; the reader's av_display_rotation_get answers them counterclockwise */
	int angle = orientation == MN_ORIENT_ROTATED90 ? -90 : orientation == MN_ORIENT_ROTATED180 ? 180
		: orientation == MN_ORIENT_ROTATED270 ? 90 : 0;
	if (!angle)
		return;
#if LIBAVFORMAT_VERSION_MAJOR >= 61
	AVPacketSideData *sd = av_packet_side_data_new(&st->codecpar->coded_side_data,
		&st->codecpar->nb_coded_side_data, AV_PKT_DATA_DISPLAYMATRIX, 9 * sizeof(int32_t), 0);
	int32_t *m = sd ? (int32_t *)sd->data : NULL;
#else
	int32_t *m = (int32_t *)av_stream_new_side_data(st, AV_PKT_DATA_DISPLAYMATRIX, 9 * sizeof(int32_t));
#endif
	if (m)
		av_display_rotation_set(m, angle);
}

static void set_timecode(MediaWriter *w, AVRational rate)
{
	int h = opt(w, "timecode-h"), m = opt(w, "timecode-m"), s = opt(w, "timecode-s"), f = opt(w, "timecode-f");
	if (h < 0 || m < 0 || s < 0 || f < 0 || strcmp(w->fmt->oformat->name, "mov"))
		return;
	/* drop-frame counting exists only at 29.97 and 59.94 */
	int drop = opt(w, "timecode-drop-frame") == 1 && rate.den == 1001 && (rate.num == 30000 || rate.num == 60000);
	char tc[32];
	snprintf(tc, sizeof tc, "%02d:%02d:%02d%c%02d", h, m, s, drop ? ';' : ':', f);
	av_dict_set(&w->fmt->metadata, "timecode", tc, 0);
}

MN_API int32_t Writer_PrepareVideoEncoder(MediaWriter *w, mn_format_fn accepted, int32_t accelerator,
	uint64_t threads, intptr_t compute_context)
{
	(void)compute_context;
	if (!w)
		return MN_ENCODER_NOT_PREPARED;
	if (accelerator != MN_ACCEL_UNSET && accelerator != MN_ACCEL_NONE)
		return MN_INVALID_HARDWARE_ENCODE_OPERATION;
	pthread_mutex_lock(&w->lock);
	enum AVPixelFormat encoder_format;
	int32_t pf = video_formats(w, &encoder_format), err = MN_OK;
	int width = opt(w, "width"), height = opt(w, "height");
	AVRational rate = { opt(w, "framerate-numerator"), opt(w, "framerate-denominator") };
	if (w->venc || w->header)
		goto done;
	if (width <= 0 || height <= 0 || rate.num <= 0 || rate.den <= 0) {
		err = MN_UNSUPPORTED_FORMAT;
		goto done;
	}
	AVCodecContext *c = w->venc = avcodec_alloc_context3(w->vc);
	if (!c || (!w->vst && !(w->vst = avformat_new_stream(w->fmt, NULL)))) {
		err = MN_FRAME_ALLOCATION_FAILED;
		goto done;
	}
	int gamma = opt(w, "gammaspace"), color = opt(w, "colorspace"), gop = opt(w, "gop-size");
	c->width = width;
	c->height = height;
	c->framerate = rate;
	c->time_base = av_inv_q(rate);
	c->pix_fmt = encoder_format;
	c->gop_size = gop > 0 ? gop : 48;
	c->thread_count = threads > 0 && threads < 16 ? (int)threads : 0;
	c->color_trc = trc_of(gamma);
	c->color_primaries = color == MN_COLOR_REC2020 ? AVCOL_PRI_BT2020 : color == MN_COLOR_P3 ? AVCOL_PRI_SMPTE432 : AVCOL_PRI_BT709;
	c->colorspace = color == MN_COLOR_REC2020 ? AVCOL_SPC_BT2020_NCL : AVCOL_SPC_BT709;
	c->color_range = full_range(gamma) ? AVCOL_RANGE_JPEG : AVCOL_RANGE_MPEG;
	if (w->fmt->oformat->flags & AVFMT_GLOBALHEADER)
		c->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
	if (w->vc->id == AV_CODEC_ID_PRORES) {
		av_opt_set_int(c->priv_data, "profile", w->video_codec - MN_CODEC_PRORES422PROXY, 0);
	} else {
		int crf = opt(w, "crf"), maxrate = opt(w, "maxrate");
		av_opt_set_int(c->priv_data, "crf", crf >= 0 ? crf : 23, 0);
		av_opt_set(c->priv_data, "preset", opt(w, "preset") == MN_PRESET_FAST ? "fast" : "slow", 0);
		if (maxrate > 0) {
			c->rc_max_rate = maxrate * 1000000LL;
			c->rc_buffer_size = (int)(c->rc_max_rate > INT32_MAX / 2 ? INT32_MAX : 2 * c->rc_max_rate);
		}
		if (w->vc->id == AV_CODEC_ID_HEVC)
			av_opt_set(c->priv_data, "x265-params", "log-level=warning", 0);
	}
	if (avcodec_open2(c, w->vc, NULL) < 0 || avcodec_parameters_from_context(w->vst->codecpar, c) < 0) {
		free_video(w);
		err = MN_UNKNOWN_ENCODER_ERROR;
		goto done;
	}
	if (w->vc->id == AV_CODEC_ID_HEVC)
		w->vst->codecpar->codec_tag = MKTAG('h', 'v', 'c', '1'); /* the tag Apple players want */
	w->vst->time_base = c->time_base;
	w->vst->avg_frame_rate = rate;
	set_display_matrix(w->vst, opt(w, "orientation"));
	set_timecode(w, rate);
done:
	if (!err && accepted)
		accepted(pf);
	pthread_mutex_unlock(&w->lock);
	return err;
}

MN_API int32_t Writer_PrepareAudioEncoder(MediaWriter *w)
{
	if (!w)
		return MN_ENCODER_NOT_PREPARED;
	if (!w->ac)
		return MN_CODEC_UNSUPPORTED;
	pthread_mutex_lock(&w->lock);
	int32_t err = MN_OK;
	int rate = opt(w, "audio-sample-rate"), channels = opt(w, "audio-channels");
	if (w->aenc || w->header)
		goto done;
	if (rate <= 0 || channels <= 0) {
		err = MN_UNSUPPORTED_FORMAT;
		goto done;
	}
	AVCodecContext *c = w->aenc = avcodec_alloc_context3(w->ac);
	if (!c || !(w->ast = avformat_new_stream(w->fmt, NULL)) || !(w->aframe = av_frame_alloc())) {
		err = MN_FRAME_ALLOCATION_FAILED;
		goto done;
	}
	c->sample_fmt = w->ac->sample_fmts[0];
	c->sample_rate = rate;
	for (const int *r = w->ac->supported_samplerates; r && *r; r++) /* the nearest rate AAC has */
		if (r == w->ac->supported_samplerates || abs(*r - rate) < abs(c->sample_rate - rate))
			c->sample_rate = *r;
	av_channel_layout_default(&c->ch_layout, channels);
	c->time_base = (AVRational){ 1, c->sample_rate };
	if (w->ac->id == AV_CODEC_ID_AAC) {
		int kbps = opt(w, "aac-bitrate");
		c->bit_rate = (kbps > 0 ? kbps : 320) * 1000LL;
	}
	if (w->fmt->oformat->flags & AVFMT_GLOBALHEADER)
		c->flags |= AV_CODEC_FLAG_GLOBAL_HEADER;
	if (avcodec_open2(c, w->ac, NULL) < 0 || avcodec_parameters_from_context(w->ast->codecpar, c) < 0 ||
		swr_alloc_set_opts2(&w->swr, &c->ch_layout, c->sample_fmt, c->sample_rate,
			&c->ch_layout, AV_SAMPLE_FMT_FLT, rate, 0, NULL) < 0 || swr_init(w->swr) < 0 ||
		!(w->fifo = av_audio_fifo_alloc(c->sample_fmt, channels, 4096))) {
		err = MN_UNKNOWN_ENCODER_ERROR;
		goto done;
	}
	w->ast->time_base = c->time_base;
done:
	if (err)
		avcodec_free_context(&w->aenc);
	pthread_mutex_unlock(&w->lock);
	return err;
}

static int32_t write_header(MediaWriter *w)
{
	if (w->header)
		return MN_OK;
	int e = avformat_write_header(w->fmt, NULL);
	w->header = e >= 0;
	return e < 0 ? MN_IO_ERROR : MN_OK;
}

/* Sends a frame (NULL flushes) and writes out every packet the encoder has ready. */
static int32_t encode(MediaWriter *w, AVCodecContext *c, AVStream *st, AVFrame *frame)
{
	int e = avcodec_send_frame(c, frame);
	if (e < 0 && e != AVERROR_EOF)
		return MN_UNKNOWN_ENCODER_ERROR;
	while ((e = avcodec_receive_packet(c, w->pkt)) >= 0) {
		av_packet_rescale_ts(w->pkt, c->time_base, st->time_base);
		w->pkt->stream_index = st->index;
		if (av_interleaved_write_frame(w->fmt, w->pkt) < 0)
			return MN_IO_ERROR;
	}
	return e == AVERROR(EAGAIN) || e == AVERROR_EOF ? MN_OK : MN_UNKNOWN_ENCODER_ERROR;
}

MN_API int32_t Writer_EncodeVideoFrame(MediaWriter *w, uint64_t stream, int32_t pixel_format, mn_plane_fn plane)
{
	(void)stream;
	if (!w)
		return MN_ENCODER_NOT_PREPARED;
	pthread_mutex_lock(&w->lock);
	AVCodecContext *c = w->venc;
	enum AVPixelFormat format = mn_av_from_pf(pixel_format);
	int32_t err = !c ? MN_ENCODER_NOT_PREPARED : format == AV_PIX_FMT_NONE ? MN_UNSUPPORTED_PIXEL_FORMAT : write_header(w);
	if (!err && w->in && w->in->format != format)
		av_frame_free(&w->in);
	if (!err && !w->in && (w->in = av_frame_alloc())) {
		w->in->format = format;
		w->in->width = c->width;
		w->in->height = c->height;
		w->in->color_range = c->color_range;
	}
	if (!err && (!w->in || (!w->in->buf[0] && av_frame_get_buffer(w->in, 0) < 0) || av_frame_make_writable(w->in) < 0))
		err = MN_FRAME_ALLOCATION_FAILED;
	if (!err) {
		for (int i = 0; plane && i < mn_planes(pixel_format); i++)
			plane(i, w->in->data[i], w->in->linesize[i], 0);
		AVFrame *f = w->in;
		if (format != c->pix_fmt) {
			if (!w->conv && (w->conv = av_frame_alloc())) {
				w->conv->format = c->pix_fmt;
				w->conv->width = c->width;
				w->conv->height = c->height;
			}
			err = w->conv ? mn_convert(&w->sws, w->in, w->conv) : MN_FRAME_ALLOCATION_FAILED;
			f = w->conv;
		}
		if (!err) {
			f->color_range = c->color_range;
			f->color_primaries = c->color_primaries;
			f->color_trc = c->color_trc;
			f->colorspace = c->colorspace;
			f->pts = w->vpts++;
			err = encode(w, c, w->vst, f);
		}
	}
	pthread_mutex_unlock(&w->lock);
	return err;
}

/* Encodes whole encoder frames from the FIFO; at the end also the last, shorter one. */
static int32_t drain_audio(MediaWriter *w, int final)
{
	AVCodecContext *c = w->aenc;
	int size = c->frame_size > 0 ? c->frame_size : 1024;
	int32_t err = MN_OK;
	while (!err && (av_audio_fifo_size(w->fifo) >= size || (final && av_audio_fifo_size(w->fifo) > 0))) {
		AVFrame *f = w->aframe;
		av_frame_unref(f);
		f->nb_samples = av_audio_fifo_size(w->fifo) < size ? av_audio_fifo_size(w->fifo) : size;
		f->format = c->sample_fmt;
		f->sample_rate = c->sample_rate;
		if (av_channel_layout_copy(&f->ch_layout, &c->ch_layout) < 0 || av_frame_get_buffer(f, 0) < 0)
			return MN_FRAME_ALLOCATION_FAILED;
		av_audio_fifo_read(w->fifo, (void **)f->data, f->nb_samples);
		f->pts = w->apts;
		w->apts += f->nb_samples;
		err = encode(w, c, w->ast, f);
	}
	return err;
}

/* Resamples interleaved float (NULL flushes the resampler) into the FIFO. */
static int32_t queue_audio(MediaWriter *w, const float *data, int frames)
{
	int out = swr_get_out_samples(w->swr, frames);
	if (out > w->abuf_cap) {
		if (w->abuf)
			av_freep(&w->abuf[0]);
		av_freep(&w->abuf);
		if (av_samples_alloc_array_and_samples(&w->abuf, NULL, w->aenc->ch_layout.nb_channels, out, w->aenc->sample_fmt, 0) < 0)
			return w->abuf_cap = 0, MN_FRAME_ALLOCATION_FAILED;
		w->abuf_cap = out;
	}
	const uint8_t *in = (const uint8_t *)data;
	int n = out > 0 ? swr_convert(w->swr, w->abuf, out, data ? &in : NULL, frames) : 0;
	if (n > 0 && av_audio_fifo_write(w->fifo, (void **)w->abuf, n) < n)
		return MN_FRAME_ALLOCATION_FAILED;
	return n < 0 ? MN_UNKNOWN_ENCODER_ERROR : MN_OK;
}

MN_API int32_t Writer_EncodeAudioFrames(MediaWriter *w, uint64_t stream, const float *interleaved, uint64_t frames)
{
	(void)stream;
	if (!w)
		return MN_ENCODER_NOT_PREPARED;
	pthread_mutex_lock(&w->lock);
	int32_t err = !w->aenc ? MN_ENCODER_NOT_PREPARED : write_header(w);
	for (uint64_t done = 0, chunk; !err && interleaved && done < frames; done += chunk) {
		chunk = frames - done < 65536 ? frames - done : 65536;
		err = queue_audio(w, interleaved + done * w->aenc->ch_layout.nb_channels, (int)chunk);
		if (!err)
			err = drain_audio(w, 0);
	}
	pthread_mutex_unlock(&w->lock);
	return err;
}

MN_API int32_t Writer_Finalize(MediaWriter *w)
{
	if (!w)
		return MN_ENCODER_NOT_PREPARED;
	pthread_mutex_lock(&w->lock);
	int32_t err = w->finalized ? MN_OK : write_header(w);
	if (!err && !w->finalized) {
		w->finalized = 1;
		if (w->aenc && !(err = queue_audio(w, NULL, 0)) && !(err = drain_audio(w, 1)))
			err = encode(w, w->aenc, w->ast, NULL);
		if (w->venc && !err)
			err = encode(w, w->venc, w->vst, NULL);
		if (av_write_trailer(w->fmt) < 0 && !err)
			err = MN_IO_ERROR;
		avio_closep(&w->fmt->pb);
	}
	pthread_mutex_unlock(&w->lock);
	return err;
}
