/* Media.Native: the C entry points that Colori.Media declares with [DllImport("Media.Native")]. */
#ifndef MEDIA_NATIVE_H
#define MEDIA_NATIVE_H

#include <stdint.h>

#define MN_API __attribute__((visibility("default")))

/* Octopus.Colori.Core.Error (006 Core/Error.cs). */
enum {
	MN_OK = 0,
	MN_UNKNOWN_ERROR = 1,
	MN_FILE_NOT_FOUND = 100,
	MN_NO_SUCH_FILE_OR_DIRECTORY = 101,
	MN_FILE_ACCESS_ERROR = 102,
	MN_IO_ERROR = 103,
	MN_BAD_FILE = 104,
	MN_BAD_PATH = 105,
	MN_UNRECOGNIZED_CONTAINER = 106,
	MN_CODEC_UNSUPPORTED = 107,
	MN_UNSUPPORTED_FORMAT = 108,
	MN_UNSUPPORTED_PIXEL_FORMAT = 109,
	MN_DECODER_NOT_PREPARED = 110,
	MN_ENCODER_NOT_PREPARED = 111,
	MN_FRAME_ALLOCATION_FAILED = 112,
	MN_FRAME_NOT_PRESENT = 113,
	MN_FRAME_NOT_READY = 114,
	MN_FRAME_REQUEST_ERROR = 115,
	MN_BAD_IMAGE_DATA = 116,
	MN_READER_MEMBER_ACCESS_FAILED = 117,
	MN_UNKNOWN_ENCODER_ERROR = 118,
	MN_HARDWARE_DECODER_INIT_ERROR = 150,
	MN_NO_HARDWARE_DECODER = 151,
	MN_HARDWARE_DECODE_FRAME_ERROR = 152,
	MN_INVALID_HARDWARE_DECODE_OPERATION = 153,
	MN_HARDWARE_ENCODE_FRAME_ERROR = 154,
	MN_HARDWARE_ENCODE_COMPLETION_ERROR = 155,
	MN_INVALID_HARDWARE_ENCODE_OPERATION = 156,
};

/* Octopus.Colori.Core.PixelFormat. */
enum {
	MN_PF_UNKNOWN, MN_PF_UNSET, MN_PF_BGRA8, MN_PF_RGBA8, MN_PF_RGBA16, MN_PF_P010, MN_PF_NV12,
	MN_PF_Y210, MN_PF_P210, MN_PF_Y416, MN_PF_P416, MN_PF_V216, MN_PF_YUV420P, MN_PF_YUV422P,
	MN_PF_YUV420P10, MN_PF_YUV422P10, MN_PF_YUV444P12,
};

/* Octopus.Colori.Core.MediaAccelerator: Unset, None (= Ffmpeg) are software, the rest hardware. */
enum { MN_ACCEL_UNSET = 0, MN_ACCEL_NONE = 8 };

/* Octopus.Colori.Core.Codec. */
enum {
	MN_CODEC_INVALID, MN_CODEC_UNKNOWN, MN_CODEC_UNSET, MN_CODEC_DNG, MN_CODEC_PNG, MN_CODEC_JPEG,
	MN_CODEC_BMP, MN_CODEC_GIF, MN_CODEC_TIFF, MN_CODEC_HEIC, MN_CODEC_WEBP, MN_CODEC_H264,
	MN_CODEC_H265, MN_CODEC_PRORES422PROXY, MN_CODEC_PRORES422LT, MN_CODEC_PRORES422,
	MN_CODEC_PRORES422HQ, MN_CODEC_PRORES4444, MN_CODEC_PRORES4444XQ, MN_CODEC_PRORESRAW,
	MN_CODEC_PRORESRAWHQ, MN_CODEC_TICORAW, MN_CODEC_LPCM, MN_CODEC_AAC,
};

/* Octopus.Colori.Core.ChromaFormat. */
enum { MN_CHROMA_UNKNOWN, MN_CHROMA_UNSET, MN_CHROMA_YUV420, MN_CHROMA_YUV422, MN_CHROMA_YUV444, MN_CHROMA_RGB444 };

/* Octopus.Colori.Correction.GammaSpace and ColorSpace. */
enum {
	MN_GAMMA_UNKNOWN = -1, MN_GAMMA_REC709, MN_GAMMA_REC2020HLG, MN_GAMMA_SRGB, MN_GAMMA_LOGC3,
	MN_GAMMA_LOG3G10, MN_GAMMA_FILMGEN5, MN_GAMMA_SLOG3, MN_GAMMA_CLOG2, MN_GAMMA_DLOG, MN_GAMMA_VLOG,
	MN_GAMMA_NLOG, MN_GAMMA_ACESCCT, MN_GAMMA_FILMGEN1,
};
enum { MN_COLOR_UNKNOWN, MN_COLOR_REC709, MN_COLOR_REC2020, MN_COLOR_P3 = 12 };

/* Octopus.Colori.GPU.Orientation: EXIF numbering. */
enum {
	MN_ORIENT_UNKNOWN, MN_ORIENT_NORMAL, MN_ORIENT_MIRRORED_HFLIP, MN_ORIENT_ROTATED180,
	MN_ORIENT_MIRRORED_VFLIP, MN_ORIENT_MIRRORED_ROTATED90, MN_ORIENT_ROTATED270,
	MN_ORIENT_MIRRORED_ROTATED270, MN_ORIENT_ROTATED90,
};

/* Media.Preset.PresetProfile. */
enum { MN_PRESET_SLOW, MN_PRESET_FAST };

/* Callbacks; all but the log handler and the writer's option handler are called only inside the call. */
typedef void (*mn_log_fn)(const char *message);
typedef void (*mn_plane_fn)(uint64_t plane, uint8_t *data, uint64_t stride, intptr_t compute_buffer);
typedef void (*mn_format_fn)(int32_t pixel_format);
typedef void (*mn_timecode_fn)(uint32_t h, uint32_t m, uint32_t s, uint32_t f, uint8_t drop_frame);
typedef void (*mn_audio_fn)(float *interleaved, uint64_t frames);
typedef int32_t (*mn_option_fn)(const char *key); /* -1 = unset */

typedef struct MediaReader MediaReader;
typedef struct MediaWriter MediaWriter;

MN_API void Api_Init(mn_log_fn log);
MN_API void Window_SetColorGammaSpace(intptr_t window, int32_t color_space, int32_t gamma_space);

/* Readers: every function accepts NULL; *_Create sets *error and returns NULL on failure. */
MN_API MediaReader *ImageReader_Create(const char *path, int32_t *error, mn_log_fn log);
MN_API MediaReader *VideoReader_Create(const char *path, int32_t *error, mn_log_fn log);
MN_API MediaReader *AudioReader_Create(const char *path, int32_t *error, mn_log_fn log);
MN_API void Reader_Destroy(MediaReader *r);
MN_API int32_t Reader_Valid(MediaReader *r);
MN_API int32_t Reader_Supported(MediaReader *r);
MN_API int32_t Reader_Codec(MediaReader *r);
MN_API int32_t Reader_DecoderPrepared(MediaReader *r);
MN_API void Reader_ResetDecoder(MediaReader *r);
MN_API int32_t Reader_Dimensions_x(MediaReader *r);
MN_API int32_t Reader_Dimensions_y(MediaReader *r);
MN_API int32_t Reader_ImageOrientation(MediaReader *r);
MN_API int32_t Reader_PixelFormat(MediaReader *r);
MN_API int32_t Reader_GammaSpace(MediaReader *r);
MN_API int32_t Reader_ColorSpace(MediaReader *r);
MN_API int32_t Reader_Framerate_Numerator(MediaReader *r);
MN_API int32_t Reader_Framerate_Denominator(MediaReader *r);
MN_API uint64_t Reader_DurationFrames(MediaReader *r);
MN_API int32_t Reader_ContainsTimecode(MediaReader *r);
MN_API int32_t Reader_Timecode(MediaReader *r, mn_timecode_fn timecode);
MN_API int32_t Reader_HasAudio(MediaReader *r);
MN_API int32_t Reader_AudioSampleRate(MediaReader *r);
MN_API int32_t Reader_AudioChannels(MediaReader *r);
MN_API int32_t Reader_AudioCodec(MediaReader *r);

MN_API int32_t ImageReader_PrepareDecoder(MediaReader *r);
MN_API int32_t ImageReader_Decode(MediaReader *r, mn_plane_fn plane);

MN_API int32_t Reader_PrepareVideoDecoder(MediaReader *r, int32_t accelerator, uint64_t threads, intptr_t compute_context);
MN_API int32_t Reader_HardwareVideoDecoder(MediaReader *r);
MN_API int32_t Reader_DecodeVideoFrame(MediaReader *r, uint64_t frame, uint64_t stream, mn_format_fn format, mn_plane_fn plane);

MN_API int32_t AudioReader_ChannelCount(MediaReader *r);
MN_API int32_t AudioReader_SampleRate(MediaReader *r);
MN_API uint64_t AudioReader_DurationFrames(MediaReader *r);
MN_API int32_t AudioReader_PrepareDecoder(MediaReader *r);
MN_API int32_t AudioReader_DecodeFrames(MediaReader *r, uint64_t start, uint64_t count, uint64_t stream, mn_audio_fn audio);

/* Writer: the container comes from the file extension. */
MN_API MediaWriter *MediaWriter_Create(const char *path, int32_t video_codec, int32_t audio_codec,
	mn_option_fn option, int32_t *error, mn_log_fn log);
MN_API void Writer_Destroy(MediaWriter *w);
MN_API int32_t Writer_EncoderPrepared(MediaWriter *w);
MN_API void Writer_ResetEncoder(MediaWriter *w);
MN_API int32_t Writer_HardwareVideoEncoder(MediaWriter *w);
MN_API int32_t Writer_PrepareVideoEncoder(MediaWriter *w, mn_format_fn accepted, int32_t accelerator,
	uint64_t threads, intptr_t compute_context);
MN_API int32_t Writer_PrepareAudioEncoder(MediaWriter *w);
MN_API int32_t Writer_EncodeVideoFrame(MediaWriter *w, uint64_t stream, int32_t pixel_format, mn_plane_fn plane);
MN_API int32_t Writer_EncodeAudioFrames(MediaWriter *w, uint64_t stream, const float *interleaved, uint64_t frames);
MN_API int32_t Writer_Finalize(MediaWriter *w);

#endif
