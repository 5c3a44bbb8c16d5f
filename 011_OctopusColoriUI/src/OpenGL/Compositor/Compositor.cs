/*
 * Draws decoded video frames into a GPU image shared with rendering, using compute kernels from an
 * embedded program named Compositor. The constructor starts building that program on a background
 * task. Blit waits for the build to finish, and Dispose waits for it before freeing the program.
 * Clear and Blit each acquire the target from the render context, queue work on the compute
 * context's default queue, and then release the target.
 */
using System.Reflection;
using OpenTK.Mathematics;

using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.GPU.Render;

using IComputeContext = Octopus.Colori.GPU.Compute.IContext;
using IRenderContext = Octopus.Colori.GPU.Render.IContext;
using Vector2 = OpenTK.Mathematics.Vector2;
using Vector4 = OpenTK.Mathematics.Vector4;

namespace Octopus.Colori.UI.OpenGL.Compositor;

internal class Compositor :
	IDisposable
{
	// Properties

	public Vector4 BackgroundColor { get; set; }

	private IRenderContext RenderContext { get; set; }
	private IComputeContext ComputeContext { get; set; }
	private IProgram Program { get; set; }

	private Task CreateProgramTask { get; set; }


	// Lifetime

	public Compositor(IRenderContext renderContext, IComputeContext computeContext, in Vector3 backgroundColor)
	{
		this.RenderContext = renderContext;
		this.ComputeContext = computeContext;

		this.BackgroundColor = new Vector4(backgroundColor, 1f);


		// Every kernel that KernelForBlit can return must appear here, because only these entry
		// points are built into the program.
		Kernel[] kernels = [
			Kernel.BlitRgbToRgb,
			Kernel.BlitLumaChromaToRgb,
			Kernel.BlitYuvToRgb,
			Kernel.BlitYuyvToRgb,
			Kernel.BlitUyvyToRgb,
			Kernel.BlitUyvaToRgb
		];

		this.CreateProgramTask = Task.Run(() =>
		{
			this.Program = computeContext.CreateProgram(
				Assembly.GetExecutingAssembly(),
				"Compositor",
				kernels.Select(k => k.ToString()).ToArray(),
				cacheId: "compositor");
		});
	}


	// Methods

	private Kernel? KernelForBlit(PixelFormat sourceFormat, Format targetFormat)
	{
		// Packed formats that have their own kernels are matched first. Other formats are chosen
		// by plane count, and any other count gives null, which Blit reports as UnsupportedFormat.
		// The target format is never checked.
		switch(sourceFormat)
		{
		case PixelFormat.Y210:
			return Kernel.BlitYuyvToRgb;
		case PixelFormat.V216:
			return Kernel.BlitUyvyToRgb;
		case PixelFormat.Y416:
			return Kernel.BlitUyvaToRgb;
		}

		switch(sourceFormat.ImagePlaneCount())
		{
		case 1:
			return Kernel.BlitRgbToRgb;
		case 2:
			return Kernel.BlitLumaChromaToRgb;
		case 3:
			return Kernel.BlitYuvToRgb;
		}

		return null;
	}

	public void Dispose()
	{
		if(this.CreateProgramTask is not null)
		{
			this.CreateProgramTask.Wait();
			this.CreateProgramTask.Dispose();
			this.CreateProgramTask = null;
		}

		if(this.Program is not null)
		{
			this.Program.Dispose();
			this.Program = null;
		}
	}

	/// <summary>
	/// Clears the target to the <see cref="BackgroundColor"/>.
	/// </summary>
	/// <param name="target"> The target to clear. </param>
	public Error Clear(IImage2D target)
	{
		this.ComputeContext.DefaultQueue.AcquireTextureObject(this.RenderContext, target);

		this.ComputeContext.DefaultQueue.Memset(target, this.BackgroundColor);

		this.ComputeContext.DefaultQueue.ReleaseTextureObject(target);

		return Error.None;
	}

	/// <summary>
	/// Blits the frame to the target.
	/// </summary>
	/// <param name="frame"> The frame to blit. </param>
	/// <param name="target"> The target to blit to. </param>
	/// <param name="zoomState"> The zoom state to use. </param>
	public Error Blit(
		IFrame frame,
		IImage2D target,
		ZoomState zoomState)
	{
		// Blocks until the background program build ends, so the first blit may stall.
		this.CreateProgramTask?.Wait();

		// Determine the kernel to use to blit the frame to the target
		var kernel = this.KernelForBlit(frame.PixelFormat, target.Format);
		if(kernel is null)
			return Error.UnsupportedFormat;

		var kernelString = kernel.ToString();

		var offset = zoomState.Origin.ToVector2i();

		// Orientations that transpose swap width and height, so a 1920x1080 frame turned a quarter
		// turn takes up 1080x1920.
		var sourceSize = frame.Metadata.Orientation.IsTransposed()
			? frame.Dimensions.Yx
			: frame.Dimensions;
		var scaledSize = sourceSize.ToVector2() * zoomState.Percent;

		// The scaled size is truncated, and lastPos is the exclusive bottom-right corner. For
		// example, origin (100,50) at 50% of 1920x1080 gives a size of 960x540 and lastPos
		// (1060,590).
		var size = new Vector2i((int)scaledSize.X, (int)scaledSize.Y);

		var lastPos = offset + size;

		// Legal luma and chroma ranges are scaled by the container's full scale; a 10-bit
		// container divides by 1023.
		var lumaMax = (1 << frame.PixelFormat.ContainerBitDepth()) - 1;
		var lumaMinMax = frame.PixelFormat.LumaMinMax(frame.Metadata.GammaSpace).ToVector2() / (float)lumaMax;

		var chromaMax = (1 << frame.PixelFormat.ContainerBitDepth()) - 1;
		var chromaMinMax = frame.PixelFormat.ChromaMinMax(frame.Metadata.GammaSpace).ToVector2() / (float)chromaMax;

		// The argument order must match the kernel signatures: target, placement, background,
		// ranges and orientation, then one argument for each frame buffer.
		uint i = 0;
		this.Program.SetArgument(kernelString, i++, target);
		this.Program.SetArgument(kernelString, i++, offset);
		this.Program.SetArgument(kernelString, i++, lastPos);
		this.Program.SetArgument(kernelString, i++, size);
		this.Program.SetArgument(kernelString, i++, this.BackgroundColor);
		this.Program.SetArgument(kernelString, i++, lumaMinMax);
		this.Program.SetArgument(kernelString, i++, chromaMinMax);
		this.Program.SetArgument(kernelString, i++, (int)frame.Metadata.Orientation);

		foreach(var buffer in frame.Buffers)
			this.Program.SetArgument(kernelString, i++, buffer);

		this.ComputeContext.DefaultQueue.AcquireTextureObject(this.RenderContext, target);

		// The range is the whole target rather than just the frame's rectangle.
		this.Program.Run2D(
			this.ComputeContext.DefaultQueue,
			kernelString,
			target.Dimensions,
			null,
			frame.ContentsUpdatedEvent);

		this.ComputeContext.DefaultQueue.ReleaseTextureObject(target);

		return Error.None;
	}
}
