namespace Octopus.Colori.Core;

/// <summary>
/// None (0) means success; its other spellings are the same value. Values from
/// FileNotFound to UnknownEncoderError are also returned by the native media library
/// (015_MediaNative/src/media_native.h), so their numbers must not change.
/// </summary>
public enum Error
{
	None = 0,
	OK = None,
	Ok = None,
	NoError = None,
	Success = None,

	UnknownError = 1,
	Aborted,
	TaskCancelled,
	TaskUnknownError,

	// Media (shared with the native library).
	FileNotFound = 100,
	NoSuchFileOrDirectory,
	FileAccessError,
	IOError,
	BadFile,
	BadPath,
	UnrecognizedContainer,
	CodecUnsupported,
	UnsupportedFormat,
	UnsupportedPixelFormat,
	DecoderNotPrepared,
	EncoderNotPrepared,
	FrameAllocationFailed,
	FrameNotPresent,
	FrameNotReady,
	FrameRequestError,
	BadImageData,
	ReaderMemberAccessFailed,
	UnknownEncoderError,
	HardwareDecoderInitError = 150,
	NoHardwareDecoder,
	HardwareDecodeFrameError,
	InvalidHardwareDecodeOperation,
	HardwareEncodeFrameError,
	HardwareEncodeCompletionError,
	InvalidHardwareEncodeOperation,

	// Project, playback and correction.
	ClipNotValidated = 200,
	SeekRequestAlreadyActive,
	ComputeProgramBuildFailed,
	BadMetadata,

	// Server and account.
	APIError = 300,
	InvalidAuthToken,
	NotAuthenticated = InvalidAuthToken,
	TokenExpired = InvalidAuthToken,
	NotSignedIn = InvalidAuthToken,
	Unauthorized,
	NoAiCredits,
	ServiceUnavailable,
	InternalServerError,
	UnknownServerError,
	NoServerResponse,
}
