/* Image, video and audio readers: one handle type, so the common Reader_* calls take any of them. */
#include "internal.h"
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <libavutil/pixdesc.h>

enum { KIND_IMAGE, KIND_VIDEO, KIND_AUDIO };
#define AUDIO_PREROLL 4096 /* samples decoded before a seek target, so that the decoder has settled */

struct MediaReader {
	int kind;
	pthread_mutex_t lock;
	AVFormatContext *fmt;
	int vs, as, si; /* video, audio and decoded stream, -1 if none */
	AVCodecContext *dec;
	AVPacket *pkt;
	AVFrame *frame; /* just decoded */
	int draining;
	/* pictures: the last decoded one, its frame number, and its converted copy */
	AVFrame *cur, *out;
	int64_t cur_index;
	struct SwsContext *sws;
	int32_t pf; /* delivered PixelFormat, known from Create */
	enum AVPixelFormat avpf;
	AVRational rate;
	uint64_t frames;
	int32_t orientation;
	/* audio: pend_len interleaved float frames decoded from sample pend_pos (-1: unknown) */
	SwrContext *swr;
	float *pend;
	int64_t pend_pos, pend_len, pend_cap;
};

static AVStream *stream(MediaReader *r, int i) { return i >= 0 ? r->fmt->streams[i] : NULL; }
static AVCodecParameters *params(MediaReader *r, int i) { return i >= 0 ? r->fmt->streams[i]->codecpar : NULL; }
static int64_t start_of(AVStream *st) { return st->start_time != AV_NOPTS_VALUE ? st->start_time : 0; }

static int32_t codec_of(AVCodecParameters *p)
{
	static const uint32_t prores_tags[] = { MKTAG('a','p','c','o'), MKTAG('a','p','c','s'), MKTAG('a','p','c','n'),
		MKTAG('a','p','c','h'), MKTAG('a','p','4','h'), MKTAG('a','p','4','x') };
	if (!p)
		return MN_CODEC_UNSET;
	switch (p->codec_id) {
	case AV_CODEC_ID_PNG: case AV_CODEC_ID_APNG: return MN_CODEC_PNG;
	case AV_CODEC_ID_MJPEG: return MN_CODEC_JPEG;
	case AV_CODEC_ID_BMP: return MN_CODEC_BMP;
	case AV_CODEC_ID_GIF: return MN_CODEC_GIF;
	case AV_CODEC_ID_TIFF: return MN_CODEC_TIFF;
	case AV_CODEC_ID_WEBP: return MN_CODEC_WEBP;
	case AV_CODEC_ID_H264: return MN_CODEC_H264;
	case AV_CODEC_ID_HEVC: return MN_CODEC_H265;
	case AV_CODEC_ID_AAC: return MN_CODEC_AAC;
	case AV_CODEC_ID_PRORES:
		for (int i = 0; p->profile < 0 && i < 6; i++)
			if (p->codec_tag == prores_tags[i])
				return MN_CODEC_PRORES422PROXY + i;
		return p->profile >= 0 && p->profile <= 5 ? MN_CODEC_PRORES422PROXY + p->profile : MN_CODEC_PRORES422;
	default:
		return p->codec_id >= AV_CODEC_ID_PCM_S16LE && p->codec_id < AV_CODEC_ID_ADPCM_IMA_QT ? MN_CODEC_LPCM : MN_CODEC_UNKNOWN;
	}
}

/* EXIF orientation of a display matrix (rotation only). */
static int32_t orientation_of(AVStream *st)
{
	static const int32_t quarter_turns_ccw[4] = { MN_ORIENT_NORMAL, MN_ORIENT_ROTATED90, MN_ORIENT_ROTATED180, MN_ORIENT_ROTATED270 };
	const int32_t *m = (const int32_t *)mn_side_data(st, AV_PKT_DATA_DISPLAYMATRIX);
	return m ? quarter_turns_ccw[((int)lround(av_display_rotation_get(m) / 90) % 4 + 4) % 4] : MN_ORIENT_NORMAL;
}

static uint64_t count_frames(MediaReader *r)
{
	uint64_t n = 0;
	AVPacket *p = av_packet_alloc();
	while (p && av_read_frame(r->fmt, p) >= 0) {
		n += p->stream_index == r->si && !(p->flags & AV_PKT_FLAG_DISCARD);
		av_packet_unref(p);
	}
	av_packet_free(&p);
	av_seek_frame(r->fmt, r->si, start_of(stream(r, r->si)), AVSEEK_FLAG_BACKWARD);
	return n;
}

static MediaReader *reader_open(int kind, const char *path, int32_t *error, mn_log_fn log)
{
	int32_t unused;
	mn_init(log);
	error = error ? error : &unused;
	*error = MN_OK;
	MediaReader *r = calloc(1, sizeof *r);
	if (!r) {
		*error = MN_FRAME_ALLOCATION_FAILED;
		return NULL;
	}
	r->kind = kind;
	r->vs = r->as = r->si = -1;
	r->cur_index = r->pend_pos = -1;
	r->orientation = MN_ORIENT_NORMAL;
	r->rate = (AVRational){ 0, 1 };
	pthread_mutex_init(&r->lock, NULL);
	int e = path ? avformat_open_input(&r->fmt, path, NULL, NULL) : AVERROR(ENOENT);
	if (e >= 0)
		e = avformat_find_stream_info(r->fmt, NULL);
	if (e >= 0) {
		r->vs = av_find_best_stream(r->fmt, AVMEDIA_TYPE_VIDEO, -1, -1, NULL, 0);
		r->as = av_find_best_stream(r->fmt, AVMEDIA_TYPE_AUDIO, -1, -1, NULL, 0);
		if (r->vs >= 0 && (stream(r, r->vs)->disposition & AV_DISPOSITION_ATTACHED_PIC))
			r->vs = -1;
		r->vs = r->vs < 0 ? -1 : r->vs;
		r->as = r->as < 0 ? -1 : r->as;
		r->si = kind == KIND_AUDIO ? r->as : kind == KIND_IMAGE || r->vs >= 0 ? r->vs : r->as;
	}
	if (e < 0 || r->si < 0) {
		*error = e < 0 ? mn_error(e) : MN_BAD_FILE;
		Reader_Destroy(r);
		return NULL;
	}
	for (unsigned i = 0; i < r->fmt->nb_streams; i++)
		if ((int)i != r->si)
			r->fmt->streams[i]->discard = AVDISCARD_ALL;
	AVStream *st = stream(r, r->vs);
	if (kind == KIND_IMAGE) {
		const AVPixFmtDescriptor *d = av_pix_fmt_desc_get(st->codecpar->format);
		r->pf = d && d->comp[0].depth > 8 ? MN_PF_RGBA16 : MN_PF_RGBA8;
		r->avpf = mn_av_from_pf(r->pf);
		r->frames = 1;
	} else if (kind == KIND_VIDEO && st) {
		r->pf = mn_pf_from_av(st->codecpar->format, &r->avpf);
		r->rate = st->avg_frame_rate.num > 0 ? st->avg_frame_rate : st->r_frame_rate.num > 0 ? st->r_frame_rate : (AVRational){ 25, 1 };
		r->frames = st->nb_frames > 0 ? (uint64_t)st->nb_frames : count_frames(r);
		r->orientation = orientation_of(st);
	}
	return r;
}

MN_API MediaReader *ImageReader_Create(const char *path, int32_t *error, mn_log_fn log) { return reader_open(KIND_IMAGE, path, error, log); }
MN_API MediaReader *VideoReader_Create(const char *path, int32_t *error, mn_log_fn log) { return reader_open(KIND_VIDEO, path, error, log); }
MN_API MediaReader *AudioReader_Create(const char *path, int32_t *error, mn_log_fn log) { return reader_open(KIND_AUDIO, path, error, log); }

static void reset(MediaReader *r)
{
	avcodec_free_context(&r->dec);
	av_frame_free(&r->cur);
	swr_free(&r->swr);
	r->cur_index = r->pend_pos = -1;
	r->pend_len = 0;
}

MN_API void Reader_Destroy(MediaReader *r)
{
	if (!r)
		return;
	reset(r);
	av_packet_free(&r->pkt);
	av_frame_free(&r->frame);
	av_frame_free(&r->out);
	sws_freeContext(r->sws);
	free(r->pend);
	avformat_close_input(&r->fmt);
	pthread_mutex_destroy(&r->lock);
	free(r);
}

MN_API void Reader_ResetDecoder(MediaReader *r)
{
	if (!r)
		return;
	pthread_mutex_lock(&r->lock);
	reset(r);
	pthread_mutex_unlock(&r->lock);
}

MN_API int32_t Reader_Valid(MediaReader *r) { return r && r->fmt && r->si >= 0; }
MN_API int32_t Reader_Supported(MediaReader *r) { return Reader_Valid(r) && avcodec_find_decoder(params(r, r->si)->codec_id) != NULL; }
MN_API int32_t Reader_Codec(MediaReader *r) { return r ? codec_of(params(r, r->si)) : MN_CODEC_UNKNOWN; }
MN_API int32_t Reader_DecoderPrepared(MediaReader *r) { return r && r->dec; }
MN_API int32_t Reader_Dimensions_x(MediaReader *r) { return r && r->vs >= 0 ? params(r, r->vs)->width : 0; }
MN_API int32_t Reader_Dimensions_y(MediaReader *r) { return r && r->vs >= 0 ? params(r, r->vs)->height : 0; }
MN_API int32_t Reader_PixelFormat(MediaReader *r) { return r && r->vs >= 0 ? r->pf : MN_PF_UNKNOWN; }
MN_API int32_t Reader_Framerate_Numerator(MediaReader *r) { return r ? r->rate.num : 0; }
MN_API int32_t Reader_Framerate_Denominator(MediaReader *r) { return r ? r->rate.den : 1; }
MN_API uint64_t Reader_DurationFrames(MediaReader *r) { return r ? r->frames : 0; }
MN_API int32_t Reader_HasAudio(MediaReader *r) { return r && r->as >= 0; }
MN_API int32_t Reader_AudioSampleRate(MediaReader *r) { return r && r->as >= 0 ? params(r, r->as)->sample_rate : 0; }
MN_API int32_t Reader_AudioChannels(MediaReader *r) { return r && r->as >= 0 ? params(r, r->as)->ch_layout.nb_channels : 0; }
MN_API int32_t Reader_AudioCodec(MediaReader *r) { return r ? codec_of(params(r, r->as)) : MN_CODEC_UNSET; }
MN_API int32_t AudioReader_ChannelCount(MediaReader *r) { return Reader_AudioChannels(r); }
MN_API int32_t AudioReader_SampleRate(MediaReader *r) { return Reader_AudioSampleRate(r); }
MN_API int32_t Reader_HardwareVideoDecoder(MediaReader *r) { (void)r; return MN_ACCEL_NONE; }

MN_API int32_t Reader_GammaSpace(MediaReader *r)
{
	return r && r->vs >= 0 ? mn_gamma_from_av(params(r, r->vs)->color_trc, r->kind == KIND_IMAGE) : MN_GAMMA_UNKNOWN;
}

MN_API int32_t Reader_ColorSpace(MediaReader *r)
{
	return r && r->vs >= 0 ? mn_color_from_av(params(r, r->vs)->color_primaries) : MN_COLOR_UNKNOWN;
}

MN_API uint64_t AudioReader_DurationFrames(MediaReader *r)
{
	AVStream *st = r ? stream(r, r->as) : NULL;
	if (!st)
		return 0;
	AVRational sample = { 1, st->codecpar->sample_rate };
	int64_t d = st->duration != AV_NOPTS_VALUE ? av_rescale_q(st->duration, st->time_base, sample)
		: r->fmt->duration != AV_NOPTS_VALUE ? av_rescale_q(r->fmt->duration, AV_TIME_BASE_Q, sample) : 0;
	return d > 0 ? (uint64_t)d : 0;
}

static const char *timecode_tag(MediaReader *r)
{
	AVDictionaryEntry *e = r->vs >= 0 ? av_dict_get(stream(r, r->vs)->metadata, "timecode", NULL, 0) : NULL;
	for (unsigned i = 0; !e && i < r->fmt->nb_streams; i++)
		e = av_dict_get(r->fmt->streams[i]->metadata, "timecode", NULL, 0);
	e = e ? e : av_dict_get(r->fmt->metadata, "timecode", NULL, 0);
	return e ? e->value : NULL;
}

MN_API int32_t Reader_ContainsTimecode(MediaReader *r) { return r && timecode_tag(r) != NULL; }

MN_API int32_t Reader_Timecode(MediaReader *r, mn_timecode_fn timecode)
{
	const char *tag = r ? timecode_tag(r) : NULL;
	unsigned h, m, s, f;
	char separator;
	if (!tag || sscanf(tag, "%u:%u:%u%c%u", &h, &m, &s, &separator, &f) != 5)
		return MN_BAD_FILE;
	if (timecode)
		timecode(h, m, s, f, separator == ';' || separator == '.');
	return MN_OK;
}

/* Decoding */

static int32_t open_decoder(MediaReader *r, int threads)
{
	if (r->dec)
		return MN_OK;
	AVCodecParameters *p = params(r, r->si);
	const AVCodec *c = avcodec_find_decoder(p->codec_id);
	if (!c)
		return MN_CODEC_UNSUPPORTED;
	if (!(r->dec = avcodec_alloc_context3(c)) || (!r->pkt && !(r->pkt = av_packet_alloc())) ||
		(!r->frame && !(r->frame = av_frame_alloc())) || avcodec_parameters_to_context(r->dec, p) < 0) {
		avcodec_free_context(&r->dec);
		return MN_FRAME_ALLOCATION_FAILED;
	}
	r->dec->pkt_timebase = stream(r, r->si)->time_base;
	r->dec->thread_count = threads > 0 ? threads : 1;
	r->dec->thread_type = FF_THREAD_FRAME | FF_THREAD_SLICE;
	if (avcodec_open2(r->dec, c, NULL) < 0) {
		avcodec_free_context(&r->dec);
		return MN_CODEC_UNSUPPORTED;
	}
	r->cur_index = r->pend_pos = -1;
	return MN_OK;
}

static void seek(MediaReader *r, int64_t ts)
{
	av_seek_frame(r->fmt, r->si, ts, AVSEEK_FLAG_BACKWARD);
	avcodec_flush_buffers(r->dec);
	r->draining = 0;
}

/* Decodes the next frame of the decoded stream into r->frame; AVERROR_EOF at the end. */
static int next_frame(MediaReader *r)
{
	for (;;) {
		int e = avcodec_receive_frame(r->dec, r->frame);
		if (e != AVERROR(EAGAIN))
			return e;
		if (r->draining)
			return AVERROR_EOF;
		if (av_read_frame(r->fmt, r->pkt) < 0) {
			r->draining = 1;
			avcodec_send_packet(r->dec, NULL);
			continue;
		}
		if (r->pkt->stream_index == r->si)
			avcodec_send_packet(r->dec, r->pkt); /* a damaged packet is skipped */
		av_packet_unref(r->pkt);
	}
}

static int32_t keep_picture(MediaReader *r, int64_t index)
{
	if (!r->cur && !(r->cur = av_frame_alloc()))
		return MN_FRAME_ALLOCATION_FAILED;
	av_frame_unref(r->cur);
	av_frame_move_ref(r->cur, r->frame);
	r->cur_index = index;
	return MN_OK;
}

/* Format callback, then one plane callback per plane of the delivered format, top-down rows. */
static int32_t deliver(MediaReader *r, mn_format_fn format, mn_plane_fn plane)
{
	AVFrame *f = r->cur;
	AVCodecParameters *p = params(r, r->vs);
	if (f->format != r->avpf || f->width != p->width || f->height != p->height) {
		if (!r->out && !(r->out = av_frame_alloc()))
			return MN_FRAME_ALLOCATION_FAILED;
		r->out->format = r->avpf;
		r->out->width = p->width;
		r->out->height = p->height;
		int32_t err = mn_convert(&r->sws, f, r->out);
		if (err)
			return err;
		f = r->out;
	}
	if (format)
		format(r->pf);
	for (int i = 0; plane && i < mn_planes(r->pf); i++)
		plane(i, f->data[i], f->linesize[i], 0);
	return MN_OK;
}

/* Images */

static int32_t load_image(MediaReader *r)
{
	if (r->cur)
		return MN_OK;
	int e = next_frame(r);
	if (e < 0)
		return e == AVERROR_EOF ? MN_BAD_IMAGE_DATA : mn_error(e);
	AVDictionaryEntry *o = av_dict_get(r->frame->metadata, "Orientation", NULL, 0);
	int v = o ? atoi(o->value) : 0;
	r->orientation = v >= MN_ORIENT_NORMAL && v <= MN_ORIENT_ROTATED90 ? v : MN_ORIENT_NORMAL;
	return keep_picture(r, 0);
}

MN_API int32_t ImageReader_PrepareDecoder(MediaReader *r)
{
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	pthread_mutex_lock(&r->lock);
	int32_t err = open_decoder(r, 1);
	pthread_mutex_unlock(&r->lock);
	return err;
}

MN_API int32_t ImageReader_Decode(MediaReader *r, mn_plane_fn plane)
{
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	pthread_mutex_lock(&r->lock);
	int32_t err = !r->dec ? MN_DECODER_NOT_PREPARED : load_image(r);
	if (!err)
		err = deliver(r, NULL, plane);
	pthread_mutex_unlock(&r->lock);
	return err;
}

/* The EXIF orientation of an image is known once it is decoded. */
MN_API int32_t Reader_ImageOrientation(MediaReader *r)
{
	if (!r)
		return MN_ORIENT_UNKNOWN;
	pthread_mutex_lock(&r->lock);
	if (r->kind == KIND_IMAGE && !r->cur && !open_decoder(r, 1))
		load_image(r);
	pthread_mutex_unlock(&r->lock);
	return r->orientation;
}

/* Video */

MN_API int32_t Reader_PrepareVideoDecoder(MediaReader *r, int32_t accelerator, uint64_t threads, intptr_t compute_context)
{
	(void)compute_context;
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	if (accelerator != MN_ACCEL_UNSET && accelerator != MN_ACCEL_NONE)
		return MN_NO_HARDWARE_DECODER;
	if (r->vs < 0 || r->si != r->vs)
		return MN_UNSUPPORTED_FORMAT;
	pthread_mutex_lock(&r->lock);
	int32_t err = open_decoder(r, threads > 16 ? 16 : (int)threads);
	pthread_mutex_unlock(&r->lock);
	return err;
}

static int64_t frame_ts(MediaReader *r, int64_t index)
{
	AVStream *st = stream(r, r->si);
	return start_of(st) + av_rescale_q(index, av_inv_q(r->rate), st->time_base);
}

static int64_t frame_index(MediaReader *r)
{
	AVStream *st = stream(r, r->si);
	int64_t ts = r->frame->best_effort_timestamp;
	return ts == AV_NOPTS_VALUE ? r->cur_index + 1
		: av_rescale_q_rnd(ts - start_of(st), st->time_base, av_inv_q(r->rate), AV_ROUND_NEAR_INF | AV_ROUND_PASS_MINMAX);
}

/* Leaves frame n (or the last one before the end) in r->cur: decodes on from the current picture
 * when no keyframe lies between, else seeks back to the keyframe before n, further if a seek lands late. */
static int32_t decode_picture(MediaReader *r, int64_t n)
{
	if (r->cur && r->cur_index == n)
		return MN_OK;
	AVStream *st = stream(r, r->si);
	int k = av_index_search_timestamp(st, frame_ts(r, n), AVSEEK_FLAG_BACKWARD);
	const AVIndexEntry *key = k >= 0 ? avformat_index_get_entry(st, k) : NULL;
	int seeking = !r->cur || n < r->cur_index ||
		(n > r->cur_index + 1 && (key ? key->timestamp > r->cur->best_effort_timestamp : n > r->cur_index + 48));
	int64_t back = 0;
	if (seeking)
		seek(r, frame_ts(r, n));
	for (;;) {
		int e = next_frame(r);
		if (e == AVERROR_EOF)
			return r->cur ? MN_OK : MN_FRAME_NOT_PRESENT;
		if (e < 0)
			return mn_error(e);
		int64_t i = frame_index(r);
		if (seeking && i > n && back < n) {
			back = back ? back * 2 : 16;
			seek(r, frame_ts(r, back < n ? n - back : 0));
			continue;
		}
		seeking = 0;
		int32_t err = keep_picture(r, i);
		if (err || i >= n)
			return err;
	}
}

MN_API int32_t Reader_DecodeVideoFrame(MediaReader *r, uint64_t frame, uint64_t stream_index, mn_format_fn format, mn_plane_fn plane)
{
	(void)stream_index;
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	pthread_mutex_lock(&r->lock);
	int32_t err = !r->dec ? MN_DECODER_NOT_PREPARED : r->si != r->vs ? MN_UNSUPPORTED_FORMAT
		: decode_picture(r, r->frames && frame >= r->frames ? (int64_t)r->frames - 1 : (int64_t)frame);
	if (!err)
		err = deliver(r, format, plane);
	pthread_mutex_unlock(&r->lock);
	return err;
}

/* Audio */

MN_API int32_t AudioReader_PrepareDecoder(MediaReader *r)
{
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	pthread_mutex_lock(&r->lock);
	int32_t err = r->as < 0 || r->si != r->as ? MN_UNSUPPORTED_FORMAT : open_decoder(r, 1);
	pthread_mutex_unlock(&r->lock);
	return err;
}

static void drop_before(MediaReader *r, int64_t start, int channels)
{
	int64_t d = start - r->pend_pos;
	if (d <= 0)
		return;
	d = d < r->pend_len ? d : r->pend_len;
	memmove(r->pend, r->pend + d * channels, (size_t)(r->pend_len - d) * channels * sizeof(float));
	r->pend_pos += d;
	r->pend_len -= d;
}

/* Appends the decoded frame to the pending samples as interleaved float at the native rate and layout. */
static int32_t append_samples(MediaReader *r, AVFrame *f, int channels)
{
	if (!r->swr) {
		AVChannelLayout layout;
		if (f->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC)
			av_channel_layout_default(&layout, channels);
		else
			av_channel_layout_copy(&layout, &f->ch_layout);
		int e = swr_alloc_set_opts2(&r->swr, &layout, AV_SAMPLE_FMT_FLT, f->sample_rate, &layout, f->format, f->sample_rate, 0, NULL);
		av_channel_layout_uninit(&layout);
		if (e < 0 || swr_init(r->swr) < 0) {
			swr_free(&r->swr);
			return MN_UNSUPPORTED_FORMAT;
		}
	}
	int64_t need = r->pend_len + f->nb_samples + 64;
	if (need > r->pend_cap) {
		float *p = realloc(r->pend, (size_t)need * channels * sizeof(float));
		if (!p)
			return MN_FRAME_ALLOCATION_FAILED;
		r->pend = p;
		r->pend_cap = need;
	}
	uint8_t *out = (uint8_t *)(r->pend + r->pend_len * channels);
	int n = swr_convert(r->swr, &out, (int)(r->pend_cap - r->pend_len), (const uint8_t **)f->extended_data, f->nb_samples);
	r->pend_len += n > 0 ? n : 0;
	return MN_OK;
}

/* Makes the pending samples start at `start` and hold `count` frames, or up to the end of the stream. */
static int32_t fill_audio(MediaReader *r, int64_t start, int64_t count, int channels)
{
	AVStream *st = stream(r, r->si);
	AVRational sample = { 1, st->codecpar->sample_rate };
	if (r->pend_pos < 0 || start < r->pend_pos || start > r->pend_pos + r->pend_len) {
		/* not before the first packet, which may be priming that the decoder skips (AAC in MP4) */
		const AVIndexEntry *first = avformat_index_get_entry(st, 0);
		int64_t ts = start_of(st) + av_rescale_q(start - AUDIO_PREROLL, sample, st->time_base);
		int64_t earliest = first && first->timestamp < start_of(st) ? first->timestamp : start_of(st);
		seek(r, ts > earliest ? ts : earliest);
		r->pend_pos = -1;
		r->pend_len = 0;
	}
	if (r->pend_pos >= 0)
		drop_before(r, start, channels);
	while (r->pend_pos < 0 || r->pend_pos + r->pend_len < start + count) {
		int e = next_frame(r);
		if (e == AVERROR_EOF)
			break;
		if (e < 0)
			return mn_error(e);
		if (r->pend_pos < 0) {
			int64_t ts = r->frame->best_effort_timestamp;
			r->pend_pos = ts == AV_NOPTS_VALUE ? start : av_rescale_q(ts - start_of(st), st->time_base, sample);
			r->pend_pos = r->pend_pos > start ? start : r->pend_pos; /* a seek that lands late is taken as exact */
		}
		int32_t err = append_samples(r, r->frame, channels);
		av_frame_unref(r->frame);
		if (err)
			return err;
		drop_before(r, start, channels);
	}
	if (r->pend_pos < 0)
		r->pend_pos = start;
	return MN_OK;
}

MN_API int32_t AudioReader_DecodeFrames(MediaReader *r, uint64_t start, uint64_t count, uint64_t stream_index, mn_audio_fn audio)
{
	(void)stream_index;
	if (!r)
		return MN_READER_MEMBER_ACCESS_FAILED;
	pthread_mutex_lock(&r->lock);
	int channels = r->dec ? r->dec->ch_layout.nb_channels : 0;
	int32_t err = !r->dec ? MN_DECODER_NOT_PREPARED : r->si != r->as ? MN_UNSUPPORTED_FORMAT
		: fill_audio(r, (int64_t)start, (int64_t)count, channels);
	if (!err && audio) {
		/* the container's duration ends the stream: it drops the encoder's padding that FFmpeg 5.1 keeps */
		int64_t end = (int64_t)AudioReader_DurationFrames(r), n = r->pend_pos == (int64_t)start ? r->pend_len : 0;
		n = n < (int64_t)count ? n : (int64_t)count;
		n = end > 0 && (int64_t)start + n > end ? (end > (int64_t)start ? end - (int64_t)start : 0) : n;
		audio(r->pend, (uint64_t)n);
	}
	pthread_mutex_unlock(&r->lock);
	return err;
}
