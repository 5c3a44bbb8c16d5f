using System.Reflection;
using OpenTK.Mathematics;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Correction;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.Tests.Media;
using Octopus.Colori.UI.OpenGL.Visualisation;
using OpenCLContext = Octopus.Colori.GPU.OpenCL.Compute.Context;

namespace Octopus.Colori.Tests.Program;

/// <summary>
/// The monitor's waveform on the PoCL context: a frame of two known colours processed as the
/// monitor's scope processes its displayed frame, its output read back.
/// </summary>
public class ScopeTests
{
	/// <summary>
	/// A 16x8 RGBA8 frame, (255, 128, 0) on its left half and (0, 0, 255) on its right: every one of
	/// the 720 columns counts the 4 sampled rows of its half at each channel's level (255 on row 0),
	/// drawn at 4 / 10 of full scale, and nothing else.
	/// </summary>
	[Fact]
	public async Task WaveformCountsEachChannelAtItsLevelInEveryColumn()
	{
		using var context = OpenCLContext.CreateContext(null) ?? throw new InvalidOperationException("No OpenCL device");
		var size = new Vector2i(16, 8);
		var frame = new Frame(new FrameMetadata(GammaSpace.Rec709, ColorSpace.Rec709), PixelFormat.RGBA8, size, context, MemoryDeviceAccess.ReadOnly, MemoryHostAccess.Write);
		var pixels = Enumerable.Range(0, size.X * size.Y).SelectMany(i => i % size.X < 8 ? new byte[] { 255, 128, 0, 255 } : [0, 0, 255, 255]).ToArray();
		context.DefaultQueue.ModifyImage(frame.Buffers[0], Vector2i.Zero, size, pixels);

		// Process and the build of the program are the scope's own, not public: reached by reflection.
		var waveform = new Waveform(new NoMonitor(), context);
		await (Task)typeof(Scope).GetProperty("CreateProgramTask", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(waveform)!;
		typeof(Waveform).GetMethod("Process", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(waveform, [frame]);
		var dims = waveform.Dimensions;
		var output = MediaFixture.ReadPlane(context.DefaultQueue, waveform.Output!);
		waveform.Dispose();

		for (var x = 0; x < dims.X; x++)
		{
			// Rows of the levels 255, 128 and 0: 0, 127 and 255.
			Dictionary<int, byte[]> want = x < dims.X / 2
				? new() { [0] = [102, 0, 0], [127] = [0, 102, 0], [255] = [0, 0, 102] }
				: new() { [0] = [0, 0, 102], [255] = [102, 102, 0] };
			for (var y = 0; y < dims.Y; y++)
			{
				var got = output.AsSpan((y * dims.X + x) * 4, 3).ToArray();
				Assert.True(got.SequenceEqual(want.GetValueOrDefault(y, [0, 0, 0])), $"({x}, {y}): [{string.Join(", ", got)}]");
			}
		}
	}

	sealed class NoMonitor : IMonitor
	{
		public Vector2i Dimensions => Vector2i.Zero;
		public IImagePlayback Source { get; set; } = null!;
		public event EventHandler<Tuple<IImagePlayback, IImagePlayback>>? SourceChanged;
		public event EventHandler? ImageUpdated;
		public Color4? ReadPixel(Vector2i coord) => null;
		public Color4? ReadUncorrectedPixel(Vector2i coord) => null;
	}
}
