using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using OpenTK.Mathematics;
using Silk.NET.OpenCL;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.GPU.OpenCL.Compute;

/// <summary>
/// A built program. Arguments are recorded per kernel and set, together with the enqueue, under
/// the program's lock in Run2D, so threads sharing a queue don't interleave them.
/// </summary>
internal sealed unsafe class Program : IProgram
{
	private readonly Dictionary<string, nint> kernels = new();
	private readonly Dictionary<string, Dictionary<uint, byte[]>> arguments = new();
	private nint handle;

	public IReadOnlyList<string> Functions { get; }

	public Program(nint context, nint device, string source, string[] kernelNames, string[]? defines)
	{
		int error;
		handle = Native.Cl.CreateProgramWithSource(context, 1, [source], null, &error);
		Native.Check(error, "clCreateProgramWithSource");
		// Defines ["HDR"] give "-cl-std=CL1.2 -D HDR".
		var options = "-cl-std=CL1.2" + string.Concat((defines ?? []).Select(d => " -D " + d));
		int built;
		// BuildProgram takes a notify callback, hence CallbackPin.
		lock (Native.CallbackPin)
			built = Native.Cl.BuildProgram(handle, 1, &device, options, default, null);
		if (built != 0)
		{
			nuint size;
			Native.Cl.GetProgramBuildInfo(handle, device, ProgramBuildInfo.BuildLog, 0, null, &size);
			var log = new byte[size];
			fixed (byte* l = log)
				Native.Cl.GetProgramBuildInfo(handle, device, ProgramBuildInfo.BuildLog, size, l, null);
			// Disposed before throwing: a constructor that throws leaves no object to dispose
			// later.
			Dispose();
			throw new ProgramBuildFailedException(Encoding.UTF8.GetString(log).TrimEnd('\0'));
		}
		foreach (var name in kernelNames)
		{
			var kernel = Native.Cl.CreateKernel(handle, name, &error);
			if (error != 0)
			{
				Dispose();
				throw new ProgramBuildFailedException($"The program has no kernel named '{name}' ({(ErrorCodes)error}).");
			}
			kernels[name] = kernel;
			arguments[name] = new();
		}
		Functions = kernelNames;
	}

	public uint ArgumentCount(string kernel)
	{
		uint count;
		Native.Check(Native.Cl.GetKernelInfo(kernels[kernel], KernelInfo.NumArgs, sizeof(uint), &count, null), "clGetKernelInfo");
		return count;
	}

	private void Record(string kernel, uint index, byte[] value)
	{
		lock (arguments)
			arguments[kernel][index] = value;
	}

	public void SetArgument(string kernel, uint index, IBuffer buffer) =>
		Record(kernel, index, BitConverter.GetBytes((long)((Buffer)buffer).Handle));

	public void SetArgument<T>(string kernel, uint index, T value) where T : unmanaged => SetArgument(kernel, index, ref value);

	/// <summary>
	/// Packs as OpenCL C lays out the argument: Vector3 and Vector3i as 16 bytes, Matrix3 as three
	/// float4 rows (48 bytes), everything else as it is.
	/// </summary>
	public void SetArgument<T>(string kernel, uint index, ref T value) where T : unmanaged
	{
		var bytes = MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref value));
		if (typeof(T) == typeof(Vector3) || typeof(T) == typeof(Vector3i) || typeof(T) == typeof(Matrix3))
		{
			// Each 12-byte row goes to a 16-byte slot: Vector3 becomes 16 bytes, Matrix3's 36
			// bytes become 48; the padding stays zero.
			var padded = new byte[bytes.Length / 12 * 16];
			for (var row = 0; row < bytes.Length / 12; row++)
				bytes.Slice(row * 12, 12).CopyTo(padded.AsSpan(row * 16));
			Record(kernel, index, padded);
		}
		else
			Record(kernel, index, bytes.ToArray());
	}

	public void Run2D(IQueue queue, string kernel, ref Vector2i globalSize, ref Vector2i? localSize, nint? waitEvent = null) =>
		Run2D(queue, kernel, globalSize, localSize, waitEvent);

	public void Run2D(IQueue queue, string kernel, Vector2i globalSize, Vector2i? localSize = null, nint? waitEvent = null)
	{
		// An empty range enqueues nothing; recorded arguments stay for the next run.
		if (globalSize.X <= 0 || globalSize.Y <= 0)
			return;
		var global = stackalloc nuint[] { (nuint)globalSize.X, (nuint)globalSize.Y };
		var local = stackalloc nuint[2];
		if (localSize is { } l)
		{
			// OpenCL 1.2 needs the global size to be a multiple of the local size.
			local[0] = (nuint)l.X;
			local[1] = (nuint)l.Y;
			// Rounds up: global 1920 with local 16 stays 1920, and 1000 becomes 1008.
			global[0] = (global[0] + local[0] - 1) / local[0] * local[0];
			global[1] = (global[1] + local[1] - 1) / local[1] * local[1];
		}
		// Retained before use so AsyncWaitForComplete cannot release the marker in between;
		// released in finally.
		var wait = Queue.RetainEvent(waitEvent);
		try
		{
			lock (arguments)
			{
				var k = kernels[kernel];
				foreach (var (index, value) in arguments[kernel])
					fixed (byte* v = value)
						Native.Check(Native.Cl.SetKernelArg(k, index, (nuint)value.Length, v), $"clSetKernelArg {kernel} #{index}");
				Native.Check(Native.Cl.EnqueueNdrangeKernel(((Queue)queue).Handle, k, 2, null, global, localSize is null ? null : local, wait == 0 ? 0u : 1u, wait == 0 ? null : &wait, null), $"clEnqueueNDRangeKernel {kernel}");
			}
		}
		finally
		{
			if (wait != 0)
				Native.Cl.ReleaseEvent(wait);
		}
	}

	public void Dispose()
	{
		// Kernels are released before the program that owns them; the exchange makes a second call
		// skip the program.
		foreach (var kernel in kernels.Values)
			Native.Cl.ReleaseKernel(kernel);
		kernels.Clear();
		var h = Interlocked.Exchange(ref handle, 0);
		if (h != 0)
			Native.Cl.ReleaseProgram(h);
	}
}
