using System.Reflection;
using OpenTK.Mathematics;

namespace Octopus.Colori.GPU.Compute;

public enum Api
{
	OpenCL,
	Metal
}

public enum MemoryDeviceAccess
{
	Default,
	None,
	NoAccess,
	ReadOnly,
	WriteOnly,
	ReadWrite,
	ComputeShader
}

public enum MemoryHostAccess
{
	Default,
	None,
	NoAccess,
	Read,
	ReadOnly,
	Write,
	ReadWrite
}

public enum MapAccess
{
	ReadOnly,
	WriteOnly,
	ReadWrite
}

public static class OrientationExtensions
{
	/// <summary>
	/// True when the orientation swaps width and height (EXIF 5 to 8).
	/// </summary>
	public static bool IsTransposed(this Orientation orientation) => orientation >= Orientation.MirroredRotated90;
}

public class ProgramBuildFailedException(string buildLog) : Exception("The compute program failed to build.")
{
	public string BuildLog { get; } = buildLog;
}

public interface IBuffer : IDisposable
{
}

public interface IImage : IBuffer
{
	Format Format { get; }
}

public interface IImage2D : IImage
{
	Vector2i Dimensions { get; }
}

public interface IImage3D : IImage
{
	Vector3i Dimensions { get; }
}

public interface IContext : IDisposable
{
	Api Api { get; }
	string ApiVersion { get; }
	string ApiName { get; }
	string ApiVendor { get; }
	bool ApiSupportsFp16 { get; }
	Vector3i ApiMaxImageDimensions3D { get; }

	/// <summary>
	/// The native context (cl_context), for native codecs.
	/// </summary>
	nint NativeHandle { get; }

	/// <summary>
	/// In-order queue shared by several threads.
	/// </summary>
	IQueue DefaultQueue { get; }

	IQueue CreateQueue(string? name = null);
	IBuffer CreateBuffer(ulong size, MemoryDeviceAccess deviceAccess = MemoryDeviceAccess.Default, MemoryHostAccess hostAccess = MemoryHostAccess.Default);
	IImage2D CreateImage(ref Vector2i dimensions, Format format, MemoryDeviceAccess deviceAccess = MemoryDeviceAccess.Default, MemoryHostAccess hostAccess = MemoryHostAccess.Default);
	IImage3D CreateImage3D(ref Vector3i dimensions, Format format, MemoryDeviceAccess deviceAccess = MemoryDeviceAccess.Default, MemoryHostAccess hostAccess = MemoryHostAccess.Default);

	/// <summary>
	/// Builds the manifest resource <c>resourceName + ".cl"</c> of the assembly; each define becomes <c>-D NAME</c>.
	/// </summary>
	IProgram CreateProgram(Assembly assembly, string resourceName, string[] kernels, string[]? defines = null, string? cacheId = null);

	/// <summary>
	/// Builds from source; throws <see cref="ProgramBuildFailedException"/> with the build log.
	/// </summary>
	IProgram CreateProgram(string source, string[] kernels, string[]? defines = null, string? cacheId = null);
}

public interface IQueue : IDisposable
{
	/// <summary>
	/// Writes a region from host memory, blocking; rowPitch defaults to tightly packed rows.
	/// </summary>
	void ModifyImage(IImage2D image, Vector2i origin, Vector2i size, byte[] data, uint offset = 0, uint? rowPitch = null);
	unsafe void ModifyImage(IImage2D image, Vector2i origin, Vector2i size, byte* data, uint offset = 0, uint? rowPitch = null);
	void ModifyImage(IImage3D image, Vector3i origin, Vector3i size, byte[] data);

	/// <summary>
	/// Reads the whole image into host memory, blocking.
	/// </summary>
	void ReadImage(IImage2D image, nint destination, uint? rowPitch = null);
	void ReadImage(IImage3D image, nint destination);

	/// <summary>
	/// Copies a 2D image into slice z of a 3D image of the same format.
	/// </summary>
	void CopyImage(IImage2D source, IImage3D destination, int z);

	unsafe byte* MapImage(IImage2D image, Vector2i origin, Vector2i region, MapAccess access, out uint rowPitch);
	unsafe void UnmapImage(IImage2D image, byte* mapped);

	/// <summary>
	/// One element per channel of the pixel (T byte, ushort or float).
	/// </summary>
	T[] ReadImagePixel<T>(IImage2D image, Vector2i coord) where T : unmanaged;
	T[] ReadImagePixel<T>(IImage2D image, ref Vector2 normalizedCoord) where T : unmanaged;

	void Memset(IImage2D image, Vector4 color);

	/// <summary>
	/// Copies from a native image (cl_mem) into an image.
	/// </summary>
	void CopyNativeImage(nint source, Vector2i sourceOrigin, IImage2D destination, Vector2i destinationOrigin, Vector2i region);

	void AcquireTextureObject(Render.IContext context, IImage2D image);
	void ReleaseTextureObject(IImage2D image);

	void WaitForComplete();

	/// <summary>
	/// An event that completes with the work queued so far (0 = none); pass it to Run2D.
	/// </summary>
	void AsyncWaitForComplete(out nint completionEvent);

	void Flush();
}

public interface IProgram : IDisposable
{
	IReadOnlyList<string> Functions { get; }

	uint ArgumentCount(string kernel);

	void SetArgument(string kernel, uint index, IBuffer buffer);
	void SetArgument<T>(string kernel, uint index, T value) where T : unmanaged;
	void SetArgument<T>(string kernel, uint index, ref T value) where T : unmanaged;

	void Run2D(IQueue queue, string kernel, Vector2i globalSize, Vector2i? localSize = null, nint? waitEvent = null);
	void Run2D(IQueue queue, string kernel, ref Vector2i globalSize, ref Vector2i? localSize, nint? waitEvent = null);
}
