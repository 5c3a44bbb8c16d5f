using System.Reflection;
using System.Text;
using OpenTK.Mathematics;
using Silk.NET.OpenCL;

namespace Octopus.Colori.GPU.OpenCL.Compute;

/// <summary>
/// OpenCL compute context. Without GL sharing (e.g. PoCL on the CPU) it is a plain context on the
/// first device with image support; RG images are held as RGBA and sRGB formats as UNORM.
/// </summary>
public sealed unsafe class Context : GPU.Compute.IContext
{
	private readonly nint device;
	private readonly Queue defaultQueue;

	public GPU.Compute.Api Api => GPU.Compute.Api.OpenCL;
	public string ApiVersion { get; }
	public string ApiName { get; }
	public string ApiVendor { get; }
	public bool ApiSupportsFp16 { get; }
	public Vector3i ApiMaxImageDimensions3D { get; }
	public nint NativeHandle { get; private set; }
	public GPU.Compute.IQueue DefaultQueue => defaultQueue;

	private Context(nint device)
	{
		this.device = device;
		int error;
		var d = device;
		lock (Native.CallbackPin)
			NativeHandle = Native.Cl.CreateContext(null, 1, &d, default, null, &error);
		Native.Check(error, "clCreateContext");
		ApiVersion = DeviceString(DeviceInfo.Version);
		ApiName = DeviceString(DeviceInfo.Name);
		ApiVendor = DeviceString(DeviceInfo.Vendor);
		ApiSupportsFp16 = DeviceString(DeviceInfo.Extensions).Contains("cl_khr_fp16");
		ApiMaxImageDimensions3D = new Vector3i((int)DeviceSize(DeviceInfo.Image3DMaxWidth), (int)DeviceSize(DeviceInfo.Image3DMaxHeight), (int)DeviceSize(DeviceInfo.Image3DMaxDepth));
		defaultQueue = new Queue(NativeHandle, device);
	}

	/// <summary>
	/// A context on the first GPU with image support, else the first device with image support;
	/// null when there is none. The render context may be null: no GL sharing is used.
	/// </summary>
	public static GPU.Compute.IContext? CreateContext(GPU.Render.IContext? renderContext)
	{
		// The ICD's and PoCL's first set-up is not thread-safe (it crashes), so contexts are made one at a time.
		lock (Native.Cl)
		try
		{
			uint count;
			if (Native.Cl.GetPlatformIDs(0, null, &count) != 0 || count == 0)
				return null;
			var platforms = stackalloc nint[(int)count];
			Native.Check(Native.Cl.GetPlatformIDs(count, platforms, null), "clGetPlatformIDs");
			nint chosen = 0;
			for (var p = 0; p < count; p++)
			{
				uint deviceCount;
				if (Native.Cl.GetDeviceIDs(platforms[p], DeviceType.All, 0, null, &deviceCount) != 0)
					continue;
				var devices = new nint[deviceCount];
				fixed (nint* list = devices)
					Native.Check(Native.Cl.GetDeviceIDs(platforms[p], DeviceType.All, deviceCount, list, null), "clGetDeviceIDs");
				foreach (var candidate in devices)
				{
					int images = 0;
					ulong type = 0;
					Native.Cl.GetDeviceInfo(candidate, DeviceInfo.ImageSupport, sizeof(int), &images, null);
					Native.Cl.GetDeviceInfo(candidate, DeviceInfo.Type, sizeof(ulong), &type, null);
					if (images == 0)
						continue;
					if ((type & (ulong)DeviceType.Gpu) != 0)
						return new Context(candidate);
					if (chosen == 0)
						chosen = candidate;
				}
			}
			return chosen == 0 ? null : new Context(chosen);
		}
		catch (Exception e)
		{
			System.Diagnostics.Trace.WriteLine($"OpenCL context creation failed: {e.Message}");
			return null;
		}
	}

	private string DeviceString(DeviceInfo info)
	{
		nuint size;
		Native.Cl.GetDeviceInfo(device, info, 0, null, &size);
		var bytes = new byte[size];
		fixed (byte* b = bytes)
			Native.Cl.GetDeviceInfo(device, info, size, b, null);
		return Encoding.UTF8.GetString(bytes).TrimEnd('\0').Trim();
	}

	private nuint DeviceSize(DeviceInfo info)
	{
		nuint value = 0;
		Native.Cl.GetDeviceInfo(device, info, (nuint)sizeof(nuint), &value, null);
		return value;
	}

	public GPU.Compute.IQueue CreateQueue(string? name = null) => new Queue(NativeHandle, device);

	public GPU.Compute.IBuffer CreateBuffer(ulong size, GPU.Compute.MemoryDeviceAccess deviceAccess = default, GPU.Compute.MemoryHostAccess hostAccess = default)
	{
		int error;
		var handle = Native.Cl.CreateBuffer(NativeHandle, MemFlags.ReadWrite, (nuint)size, null, &error);
		Native.Check(error, "clCreateBuffer");
		return new Buffer(handle);
	}

	// Access flags are hints that callers do not always keep (frames written by the host are made
	// with host access None), so every image is read-write for both sides.
	public GPU.Compute.IImage2D CreateImage(ref Vector2i dimensions, Format format, GPU.Compute.MemoryDeviceAccess deviceAccess = default, GPU.Compute.MemoryHostAccess hostAccess = default) =>
		new Image2D(CreateImage(MemObjectType.Image2D, dimensions.X, dimensions.Y, 1, format), format, dimensions);

	public GPU.Compute.IImage3D CreateImage3D(ref Vector3i dimensions, Format format, GPU.Compute.MemoryDeviceAccess deviceAccess = default, GPU.Compute.MemoryHostAccess hostAccess = default) =>
		new Image3D(CreateImage(MemObjectType.Image3D, dimensions.X, dimensions.Y, dimensions.Z, format), format, dimensions);

	private nint CreateImage(MemObjectType type, int width, int height, int depth, Format format)
	{
		var layout = Layout.Of(format);
		var imageFormat = new ImageFormat(layout.Order, layout.Type);
		var desc = new ImageDesc(type, (nuint)width, (nuint)height, (nuint)depth);
		int error;
		var handle = Native.Cl.CreateImage(NativeHandle, MemFlags.ReadWrite, &imageFormat, &desc, null, &error);
		Native.Check(error, $"clCreateImage {format} {width}x{height}x{depth}");
		return handle;
	}

	public GPU.Compute.IProgram CreateProgram(Assembly assembly, string resourceName, string[] kernels, string[]? defines = null, string? cacheId = null)
	{
		var file = resourceName + ".cl";
		var name = assembly.GetManifestResourceNames().FirstOrDefault(n => n == file || n.EndsWith("." + file))
			?? throw new FileNotFoundException($"No resource {file} in {assembly.GetName().Name}.");
		using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
		return CreateProgram(reader.ReadToEnd(), kernels, defines, cacheId);
	}

	public GPU.Compute.IProgram CreateProgram(string source, string[] kernels, string[]? defines = null, string? cacheId = null) =>
		new Program(NativeHandle, device, source, kernels, defines);

	public void Dispose()
	{
		if (NativeHandle == 0)
			return;
		defaultQueue.Dispose();
		Native.Cl.ReleaseContext(NativeHandle);
		NativeHandle = 0;
	}
}

internal static class Native
{
	public static readonly CL Cl = CL.GetApi();

	/// <summary>
	/// Held around the calls that take a notify callback: Silk.NET pins the callback in one slot per
	/// entry point, and two threads in the same entry point at once corrupt that slot.
	/// </summary>
	public static readonly object CallbackPin = new();

	public static void Check(int error, string what)
	{
		if (error != 0)
			throw new InvalidOperationException($"{what} failed ({(ErrorCodes)error}).");
	}
}
