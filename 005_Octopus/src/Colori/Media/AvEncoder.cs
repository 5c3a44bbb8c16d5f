/*
 * Declares which containers accept which codecs, builds the option lists and named presets for
 * each codec, and chooses a hardware accelerator for each encode. Options builds new option
 * objects on every call. Presets calls it once per preset and then edits the defaults, so presets
 * never share option objects. BestHardwareEncoder filters through a blacklist that
 * BlacklistHardwareEncoder fills while instances created here run. A failure recorded by one
 * instance therefore steers every later choice this object makes.
 */
using System.Diagnostics;

using DotNext;

using Octopus.Colori.Core;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Media;

public class AvEncoder : IVideoEncoder
{
	/// <summary>
	/// This property is expression-bodied, so each access builds a new dictionary, and a caller
	/// that edits the result changes nothing else. Mov additionally accepts every ProRes codec.
	/// </summary>
	public static Dictionary<Container, Codec[]> SupportedContainerCodecs => new()
	{
		[Container.Mov]     = [Codec.H264, Codec.H265, ..Codecs.ProRes],
		[Container.Mp4]     = [Codec.H264, Codec.H265],
		[Container.M4v]     = [Codec.H264, Codec.H265]
	};
	
	public IReadOnlyCollection<Codec> SupportedAudioCodecs => [Codec.AAC, Codec.LPCM];
	
	/// <summary>
	/// As a record struct it compares by value, so adding the same combination twice leaves a
	/// single entry in the set. A null Codec, BitDepth or ChromaFormat acts as a wildcard in
	/// BestHardwareEncoder.
	/// </summary>
	private record struct HardwareEncoderBlacklistEntry : IEquatable<HardwareEncoderBlacklistEntry>
	{
		public MediaAccelerator Accelerator { get; init; }
		public Codec?           Codec       { get; init; }
		public int?             BitDepth    { get; init; }
		public ChromaFormat?    ChromaFormat { get; init; }
	}
	
	private HashSet<HardwareEncoderBlacklistEntry> HardwareEncoderBlacklist { get; set; }

	public AvEncoder()
	{
		HardwareEncoderBlacklist = [];
	}
	
	public IMediaEncoderInstance CreateInstance(Uri path, Container container, IMediaEncoderConfiguration configuration, IContext computeContext)
	{
		if(configuration is not IVideoEncoderConfiguration videoEncoderConfiguration)
		{
			throw new ArgumentException("Invalid configuration type. Expected IVideoEncoderConfiguration.", nameof(configuration));
		}
		
		return new AvEncoderInstance(this, path, container, videoEncoderConfiguration, computeContext);
	}

	public bool SupportsCodecContainer(Codec codec, Container container)
	{
		// An unknown container maps to an empty array, so it reports false for every codec instead
		// of throwing.
		return SupportedContainerCodecs.GetValueOrDefault(container, Array.Empty<Codec>()).Contains(codec);
	}
	
	public IDictionary<string, IMediaEncoderOption[]>? Presets(Codec codec)
	{
		// Codecs without options, such as ProRes, give an empty array, so they get null rather
		// than a Default-only preset.
		var defaultPreset = Options(codec);

		if(defaultPreset.IsNullOrEmpty())
		{
			return null;
		}
		
		Dictionary<string, IMediaEncoderOption[]> presets = new() { [ "Default" ] = defaultPreset };

		if(codec is Codec.H264 or Codec.H265)
		{
			// First throws if an option id is missing. The catch logs it, and the dictionary keeps
			// the presets added so far, which always includes Default.
			try
			{
				// IG / TikTok
				IMediaEncoderOption[] igTiktok = Options(codec);
				igTiktok.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "gop-size").Default = 60;
				igTiktok.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "maxrate").Default 	= 25;
				igTiktok.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "crf").Default 		= 22;
				presets["IG / TikTok"] = igTiktok;
			
				// YouTube
				IMediaEncoderOption[] youTube = Options(codec);
				youTube.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "gop-size").Default = 30;
				youTube.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "maxrate").Default 	= 80;
				youTube.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "crf").Default 		= 24;
				presets["YouTube"] = youTube;
			
				// Production
				IMediaEncoderOption[] production = Options(codec);
				production.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "gop-size").Default = 1;
				production.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "maxrate").Default 	= 500;
				production.OfType<AvEncoderOptionNumeric>().First(o => o.Id == "crf").Default 		= 12;
			
				if(codec is Codec.H265)
				{
					// Main42210 is offered only among the Windows profile choices in Options, so
					// other platforms get Main10 to keep the default inside the list.
					production.OfType<AvEncoderOptionChoice>().First(o => o.Id == "profile").Default = HevcProfileOption(OperatingSystem.IsWindows() ? HevcProfile.Main42210 : HevcProfile.Main10);
				}

				presets["Production"] = production;
			}
			catch (Exception e)
			{
				Trace.WriteLine($"Error creating presets for codec {codec}: " + e);
			}
		}
		
		return presets;
	}
	
	public IMediaEncoderOption[] Options(Codec codec)
	{
		// Any codec other than AAC, LPCM, H.264 or H.265 gets no entries, and the result is an
		// empty array.
		IList<IMediaEncoderOption> options = [];
		
		// Audio
		if(codec is Codec.AAC)
		{
			options.Add(new AvEncoderOptionNumeric
			{
				Id 			= "aac-bitrate",
				Label 		= "Bitrate (Kb/s)",
				Description = "Data per second for audio; higher = better quality",
				Default 	= 320,
				Min 		= 96,
				Max 		= 320 // FFmpeg allows up to `213 kbps * 1.5 * channels`
			});
		}
		else if(codec is Codec.LPCM)
		{
			options.Add(new AvEncoderOptionChoice
			{
				Id 			= "lpcm-sample-format",
				Label 		= "Bit Depth",
				Description = "Bits per sample; 32-bit float offers more dynamic range",
				Choices 	= [ new AvEncoderOption("16-bit", "16"), new AvEncoderOption("32-bit Float", "32") ],
				Default 	= new AvEncoderOption("32-bit Float", "32")
			});
		}

		if(codec is Codec.H265)
		{
			// Apple Hardware Encoder quickly fails on 10-bit 444 encoding w/ Seg Fault
			IMediaEncoderOption[] hevcProfilesWindows = [
				HevcProfileOption(HevcProfile.Main),
				HevcProfileOption(HevcProfile.Main10),
				HevcProfileOption(HevcProfile.Main42210)
			];
			
			IMediaEncoderOption[] hevcProfilesOther = [
				HevcProfileOption(HevcProfile.Main),
				HevcProfileOption(HevcProfile.Main10)
			];
			
			options.Add(new AvEncoderOptionChoice
			{
				Id 			= "profile",
				Label 		= "Profile",
				Category	= "Quality",
				Description = "Determines colour depth and chroma support",
				Choices 	= OperatingSystem.IsWindows() ? hevcProfilesWindows : hevcProfilesOther,
				Default 	= HevcProfileOption(HevcProfile.Main)
			});
		}
		
		if(codec is Codec.H264 or Codec.H265)
		{
			// CRF (0-51 for both H.264 and H.265) and Max Bitrate
			options.Add(new AvEncoderOptionNumeric
			{
				Id 			= "crf",
				Label 		= "Constant Quality",
				Category	= "Quality",
				Description = "Lower values = higher quality and larger files",
				Default 	= 23,
				Min 		= 0,
				Max 		= 51
			});
			
			options.Add(new AvEncoderOptionNumeric
			{
				Id 			= "maxrate",
				Label 		= "Max Bitrate (Mb/s)",
				Category	= "Quality",
				Description = "Maximum bitrate for encoder to use; higher = better quality",
				Default 	= 50,
				Min 		= 1,
				Max 		= 500
			});
			
			// Encoding Speed Preset for Libx264
			options.Add(new AvEncoderOptionChoice
			{
				Id 			= "preset",
				Label 		= "Efficiency",
				Description = "Quality compresses better but take longer to encode",
				Choices		= [ new AvEncoderOption("Quality", "slow"), new AvEncoderOption("Speed", "fast") ],
				Default 	= new AvEncoderOption("Quality", "slow")
			});
			
			// GOP Size (Keyframe distance)
			options.Add(new AvEncoderOptionNumeric
			{
				Id 			= "gop-size",
				Label 		= "Keyframe Distance",
				Description = "Frames between keyframes; affects seeking performance and compression efficiency",
				Default 	= 48,
				Min 		= 1,
				Max 		= 120
			});
		}

		return options.ToArray();
	}
	
	public MediaAccelerator BestHardwareEncoder(Codec codec, int? bitDepth = null, ChromaFormat? chromaFormat = null)
	{
		// Hardware Accelerated
		IList<MediaAccelerator> priorityList = [ MediaAccelerator.None ];
		// The list starts as software only (None) and is replaced by the one platform accelerator:
		// MediaFoundation on Windows unless the codec is ProRes, or VideoToolbox on macOS. ProRes
		// on Windows and all other platforms stay on None.
		if(OperatingSystem.IsWindows() && !codec.IsProRes())
		{
			priorityList = [ MediaAccelerator.MediaFoundation ];
		}
		else if(OperatingSystem.IsMacOS())
		{
			priorityList = [ MediaAccelerator.VideoToolbox ];
		}
		
		// Remove blacklisted accelerators
		foreach(HardwareEncoderBlacklistEntry blacklistEntry in HardwareEncoderBlacklist)
		{
			// An entry applies only when each of its non-null fields equals the request. For
			// example, {VideoToolbox, H265, 10, null} removes VideoToolbox for H.265 at 10 bits
			// with any chroma, but not at 8 bits, not for H.264, and not when the requested
			// bitDepth is null.
			if(blacklistEntry.Codec is not null && blacklistEntry.Codec != codec)
			{
				continue;
			}
			
			if(blacklistEntry.BitDepth is not null && blacklistEntry.BitDepth != bitDepth)
			{
				continue;
			}

			if(blacklistEntry.ChromaFormat is not null && blacklistEntry.ChromaFormat != chromaFormat)
			{
				continue;
			}

			priorityList.Remove(blacklistEntry.Accelerator);
		}
		
		// Once the single accelerator is removed, the list is empty and the result falls back to
		// None.
		return priorityList.Count > 0 ? priorityList[0] : MediaAccelerator.None;
	}
	
	public void BlacklistHardwareEncoder(MediaAccelerator mediaAccelerator, Codec? codec, int? bitDepth, ChromaFormat? chromaFormat)
	{
		Trace.WriteLine("Blacklisting hardware encoder: " + mediaAccelerator + ", codec: " + codec + ", bitDepth: " + bitDepth + ", chromaFormat: " + chromaFormat);
		
		// No code removes entries, so later BestHardwareEncoder calls keep skipping this
		// accelerator for the matching combination.
		HardwareEncoderBlacklist.Add(new HardwareEncoderBlacklistEntry
		{
			Accelerator 	= mediaAccelerator,
			Codec 			= codec,
			BitDepth 		= bitDepth,
			ChromaFormat 	= chromaFormat
		});
	}
	
	private static AvEncoderOption HevcProfileOption(HevcProfile profile)
	{
		return new AvEncoderOption(profile.Description(), profile.Id());
	}
}
