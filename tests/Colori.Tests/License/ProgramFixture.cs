using System.Text.Json;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Tests.Media;
using OpenCLContext = Octopus.Colori.GPU.OpenCL.Compute.Context;
using Project = Octopus.Colori.Core.Project;

namespace Octopus.Colori.Tests.License;

/// <summary>
/// The program's chain as App joins it (the licence over the application, then the PoCL compute
/// context that makes the licence create the Correction), the media fixture's files, and what the
/// UI's commands do with them.
/// </summary>
public sealed class ProgramFixture : IDisposable
{
	public MediaFixture Media { get; } = new();
	public TestApplication Application { get; } = Join(new TestApplication());
	public ILicense License => Application.License;
	public IActions Actions { get; } = new Actions();

	/// <summary>
	/// Mid grey pictures besides the media fixture's, where a grade's effect can be read exactly.
	/// </summary>
	public ProgramFixture()
	{
		Media.Ffmpeg("-f lavfi -i color=c=gray:s=320x240 -frames:v 1 grey.png");
		Media.Ffmpeg("-f lavfi -i color=c=gray:s=320x240:r=25:d=2 -f lavfi -i sine=f=440:r=48000:d=2 -ac 2 -c:v libx264 -pix_fmt yuv420p -c:a aac -shortest grey.mp4");
	}

	public static TestApplication Join(TestApplication application)
	{
		application.License = new Octopus.Colori.License.macOS.License(application);
		application.CreateComputeContext(OpenCLContext.CreateContext(null) ?? throw new InvalidOperationException("No OpenCL device"));
		Assert.True(application.License.IsReady);
		return application;
	}

	public string Folder(string name) => Directory.CreateDirectory(Media.Path(name)).FullName;

	/// <summary>
	/// The Import command: the media files into the project, the clips' metadata read.
	/// </summary>
	public List<Project.Clip> Import(Project.IFolder folder, params string[] names)
	{
		var before = folder.Items.Count;
		Assert.True(Actions.Do(new Import(License, folder, names.Select(n => new Uri(Media.Path(n))).ToList(), new RecentImports())));
		var clips = folder.Items.Skip(before).Cast<Project.Clip>().ToList();
		clips.ForEach(c => c.WaitForMetadata());
		Assert.All(clips, c => Assert.Equal(Project.ClipStatus.Ok, c.Status));
		return clips;
	}

	public void Change(Project.Clip clip, IStateChange change) => Assert.True(Actions.Do(new Octopus.Colori.Core.Actions.Correction([(Project.IClip)clip], change)));

	/// <summary>
	/// Moves a slider of an effect on the clip, as the effect panels do.
	/// </summary>
	public void Slide(Project.Clip clip, IEffect effect, string id, float value)
	{
		var control = (IRangeControl)effect.Controls.Single(c => c.Id == id);
		Change(clip, new ModifyEffect(effect, control, control.Value, value));
	}

	/// <summary>
	/// Exposure up a stop and a warmer temperature.
	/// </summary>
	public void Grade(Project.Clip clip)
	{
		Slide(clip, clip.CorrectionState.Exposure, "exposure", 1);
		Slide(clip, clip.CorrectionState.Temperature, "temperature", 60);
	}

	/// <summary>
	/// The Publish command; returns once the publisher has stopped.
	/// </summary>
	public async Task<Publisher> Publish(IUser user, IConfiguration configuration, Action<Publisher>? started = null, params Project.Clip[] clips)
	{
		var publisher = new Publisher();
		var stopped = new TaskCompletionSource();
		publisher.Stopped += (_, _) => stopped.TrySetResult();
		started?.Invoke(publisher);
		await publisher.Publish(License, user, configuration, Application.ComputeContext, clips);
		await stopped.Task.WaitAsync(TimeSpan.FromMinutes(3));
		return publisher;
	}

	/// <summary>
	/// One frame of a picture or movie as packed RGB bytes, read back by ffmpeg.
	/// </summary>
	public byte[] Rgb(string path, int frame = 0, string? scale = null)
	{
		var raw = path + $".{frame}.rgb";
		Media.Ffmpeg($"-i \"{path}\" -vf \"select=eq(n\\,{frame}){(scale == null ? "" : ",scale=" + scale)}\" -frames:v 1 -f rawvideo -pix_fmt rgb24 \"{raw}\"");
		return File.ReadAllBytes(raw);
	}

	public static Vector3 Mean(byte[] rgb)
	{
		var sum = Vector3.Zero;
		for (var i = 0; i < rgb.Length; i += 3)
			sum += new Vector3(rgb[i], rgb[i + 1], rgb[i + 2]);
		return sum / (rgb.Length / 3);
	}

	/// <summary>
	/// What ffprobe says of a file's streams: codec, size, rate, frame count, sample rate.
	/// </summary>
	public JsonElement[] Probe(string path)
	{
		using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffprobe",
			$"-v error -count_frames -show_entries stream=codec_type,codec_name,width,height,r_frame_rate,nb_read_frames,sample_rate,channels -of json \"{path}\"") { RedirectStandardOutput = true })!;
		var json = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return JsonDocument.Parse(json).RootElement.GetProperty("streams").EnumerateArray().ToArray();
	}

	public void Dispose()
	{
		Application.License.Correction?.Dispose();
		Application.ComputeContext.Dispose();
		Media.Dispose();
	}
}

/// <summary>
/// The session's list of recent imports.
/// </summary>
public sealed class RecentImports : List<Uri>, IRecentFiles;

/// <summary>
/// What the export panels fill in, shaped as the program's Session.PublishConfiguration.
/// </summary>
public sealed class PublishConfiguration : IConfiguration
{
	public string Filename { get; set; } = "";
	public Container VideoContainer { get; set; } = Container.Mov;
	public Uri VideoOutputFolder { get; set; } = new(Path.GetTempPath());
	public Uri ImageOutputFolder { get; set; } = new(Path.GetTempPath());
	public Codec VideoCodec { get; set; } = Codec.H264;
	public Codec ImageCodec { get; set; } = Codec.Png;
	public Codec AudioCodec { get; set; } = Codec.AAC;
	public string VideoQualityPreset { get; set; } = "";
	public Dictionary<string, string> CustomQuality { get; private set; } = [];
	public Resize Resize { get; set; }
	public int? ResizeWidth { get; set; }
	public int? ResizeHeight { get; set; }

	public IConfiguration Clone()
	{
		var clone = (PublishConfiguration)MemberwiseClone();
		clone.CustomQuality = new Dictionary<string, string>(CustomQuality);
		return clone;
	}
}
