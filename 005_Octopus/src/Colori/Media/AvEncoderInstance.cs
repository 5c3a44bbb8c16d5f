/*
 * Writes one output file through a lazily created AvWriter and falls back from hardware to
 * software video encoding when a hardware encoder fails. PrepareEncoder must succeed before the
 * encode and Finalize methods are called, because they dereference Writer without checking it.
 * Preparation asks the owning encoder for its best accelerator, blacklists it there on a hardware
 * error, and retries. Each call records its result in LastError.
 */
using System.Diagnostics;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

public class AvEncoderInstance : IVideoEncoderInstance
{
	public Error          LastError  { get; private set; }
	public IVideoEncoder  Encoder    { get; }
	
	private IReadOnlySet<PixelFormat> SupportedPixelFormats { get; set; }
	
	private AvWriter? Writer { get; set; }
	private Uri       Path   			 { get; }
	private Container Container 		 { get; }
	private IVideoEncoderConfiguration Configuration { get; }

	public AvEncoderInstance(IVideoEncoder encoder, Uri path, Container container, IVideoEncoderConfiguration configuration, IContext computeContext)
	{
		Encoder 	 	 = encoder;
		Path 		 	 = path;
		Container 	 	 = container;
		Configuration 	 = configuration;
		
		SupportedPixelFormats = new HashSet<PixelFormat>();
	}

	public void Dispose()
	{
		Writer?.Dispose();
		Writer = null;
	}

	public Error EncodeVideo(uint videoStream, IFrame? videoFrame, IContext context, IQueue queue)
	{
		LastError = Writer!.EncodeVideoFrame(videoStream, videoFrame, context, queue);
		
		if(LastError.IsHardwareEncoderError() && Writer.HardwareVideoEncoder.IsHardware())
		{
			// Bit depth and chroma stay null unless an H.265 profile option parses, and the
			// blacklist entry then covers every depth and chroma format for this codec.
			int?             bitDepth    	= null;
			ChromaFormat? 	 chromaFormat	= null;
			HevcProfile      profile        = default;

			if(Configuration.VideoCodec is Codec.H265 && Configuration.Options.TryGetValue("profile", out string? profileCode) && Hevc.TryParseProfile(profileCode, out profile))
			{
				bitDepth 	 = profile.BitDepth();
				chromaFormat = profile.ChromaFormat();
			}

			Encoder.BlacklistHardwareEncoder(Writer.HardwareVideoEncoder, Configuration.VideoCodec, bitDepth, chromaFormat);
			
			Writer.ResetEncoder();
		}
		
		return LastError;
	}
	
	public Error EncodeAudio(uint audioStream, Span<float> frames, ulong frameCount)
	{
		LastError = Writer!.EncodeAudioFrames(audioStream, frames, frameCount);
		return LastError;
	}
	
	public Error Finalize()
	{
		LastError = Writer!.Finalize();
		return LastError;
	}

	public IReadOnlySet<PixelFormat> PrepareEncoder(IContext context, out Error error)
	{
		error = Error.None;
		
		// The writer is created only once. If creation fails, it is disposed and Writer stays
		// null, so the next call tries again.
		if(Writer is null)
		{
			Writer = new AvWriter(Path, Configuration, out error);
			
			LastError = error;
			
			if(error.IsError())
			{
				Writer.Dispose();
				Writer = null;
				
				SupportedPixelFormats = new HashSet<PixelFormat>();
			}
		}
		
		// Once the encoder is prepared, this block is skipped and the formats stored by the
		// earlier successful call are returned.
		if(Writer is not null && !Writer.EncoderPrepared)
		{
			int?             bitDepth    	= null;
			ChromaFormat? 	 chromaFormat	= null;
			HevcProfile      profile        = default;

			if(Configuration.VideoCodec is Codec.H265 && Configuration.Options.TryGetValue("profile", out string? profileCode) && Hevc.TryParseProfile(profileCode, out profile))
			{
				bitDepth 	 = profile.BitDepth();
				chromaFormat = profile.ChromaFormat();
			}
			
			uint encoderThreads = (uint)Math.Min(6, Environment.ProcessorCount);
			
			MediaAccelerator bestHardwareEncoder;
			
			// For example, on macOS with H.265 Main10, VideoToolbox fails with a hardware error
			// and is blacklisted at 10 bits, so the next pass gets None and tries software. The
			// loop stops after a pass that used None, or at the first non-hardware error.
			do {
				bestHardwareEncoder = Encoder.BestHardwareEncoder(Configuration.VideoCodec, bitDepth, chromaFormat);
				
				SupportedPixelFormats = Writer.PrepareVideoEncoder(bestHardwareEncoder, encoderThreads, context, out error);
			
				LastError = error;
			
				if(!LastError.IsError())
				{
					// An audio failure is logged and reported through error, but the video formats
					// are still returned and the writer is kept.
					if(Configuration.AudioCodec.IsAudio())
					{
						LastError = Writer.PrepareAudioEncoder();
						error      = LastError;

						if(error.IsError())
						{
							Trace.WriteLine("Failed to prepare audio encoder for codec: " + Configuration.AudioCodec);
						}
					}
				
					return SupportedPixelFormats;
				}

				if(LastError.IsHardwareEncoderError())
				{
					Trace.WriteLine("Failed to prepare hardware video encoder: " + bestHardwareEncoder + ", error: " + LastError.ToString());
					
					Encoder.BlacklistHardwareEncoder(bestHardwareEncoder, Configuration.VideoCodec, bitDepth, chromaFormat);
					
					Writer.ResetEncoder();
				}
				else
				{
					// Non-hardware errors are not blacklisted and end the loop.
					Trace.WriteLine("Unexpected error preparing software video encoder: " + LastError.ToString());
					break;
				}
			} while(bestHardwareEncoder != MediaAccelerator.None);
			
			// Execution reaches here only when no accelerator, software included, could be
			// prepared, so an empty set is returned along with the last error.
			Writer.Dispose();
			Writer = null;
			
			SupportedPixelFormats = new HashSet<PixelFormat>();
		}
		
		return SupportedPixelFormats;
	}
}
