/*
 * Holds export settings for video, image and audio output. The constructor fills in defaults, and
 * Clone returns an independent copy.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Publish;

namespace Octopus.Colori.UI.Session
{
	public class PublishConfiguration : IConfiguration
	{
		/// <summary>
		/// Filename and both output folders are left out of the JSON when they are null.
		/// </summary>
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? Filename { get; set; }

		public Container       VideoContainer { get; set; }
		
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Uri?    VideoOutputFolder { get; set; }

		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public Uri?    ImageOutputFolder { get; set; }

		public Codec           VideoCodec { get; set; }
		public Codec           ImageCodec { get; set; }
		public Codec           AudioCodec { get; set; }

		public string?                      VideoQualityPreset { get; set; }
		/// <summary>
		/// The setter is private, so only Clone and the JSON loader replace the dictionary.
		/// </summary>
		[JsonInclude]
		public Dictionary<string, string>   CustomQuality { get; private set; }

		public Resize          Resize { get; set; }
		public   int?          ResizeWidth  { get; set; }
		public   int?          ResizeHeight { get; set; }

		public PublishConfiguration()
		{
			VideoCodec      = Codec.H264;
			ImageCodec      = Codec.PNG;
			AudioCodec      = Codec.AAC;
			VideoContainer  = Container.QuickTime;
			// Defaults to the user's Videos and Pictures folders; SpecialFolderOption.Create
			// creates them if they are missing.
			VideoOutputFolder  = new Uri(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.Create));
			ImageOutputFolder  = new Uri(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.Create));
			CustomQuality = new Dictionary<string, string>();
		}

		public IConfiguration Clone()
		{
			// MemberwiseClone copies fields shallowly, which would leave the clone sharing the
			// dictionary. The next line gives the clone its own copy, so quality edits on one
			// object don't reach the other. Uri values are immutable, so sharing them is harmless.
			PublishConfiguration clone = (PublishConfiguration) MemberwiseClone();
			clone.CustomQuality = new Dictionary<string, string>(this.CustomQuality);
			return clone;
		}
	}
}
