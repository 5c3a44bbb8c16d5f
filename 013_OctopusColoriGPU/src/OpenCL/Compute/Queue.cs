using System.Runtime.InteropServices;
using OpenTK.Mathematics;
using Silk.NET.OpenCL;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.GPU.OpenCL.Compute;

[StructLayout(LayoutKind.Sequential)]
internal readonly record struct Size3(nuint X, nuint Y, nuint Z);

/// <summary>
/// In-order command queue. Transfers from and to host memory block; kernels, fills and copies do
/// not. Several threads may share one queue.
/// </summary>
internal sealed unsafe class Queue : IQueue
{
	// Events handed out by AsyncWaitForComplete are tokens, so that completed events can be
	// released while frames still hold their token (a token no longer listed has completed).
	private static readonly Dictionary<nint, nint> events = new();
	/// <summary>
	/// Tokens start at 1, so 0 always means no event.
	/// </summary>
	private static long lastToken;

	private readonly Dictionary<nint, (Image2D Image, Vector2i Origin, Vector2i Region, MapAccess Access)> staging = new();
	private nint handle;

	public nint Handle => handle;

	public Queue(nint context, nint device)
	{
		int error;
		// No properties: commands run in order, which the blocking transfers and markers rely on.
		handle = Native.Cl.CreateCommandQueue(context, device, CommandQueueProperties.None, &error);
		Native.Check(error, "clCreateCommandQueue");
	}

	private static Size3 Triple(int x, int y, int z) => new((nuint)x, (nuint)y, (nuint)z);

	private void Write(Image image, Size3 origin, Size3 region, byte* src, nint rowPitch)
	{
		var layout = image.Layout;
		// Rows of all slices together: a 3D region of height 4 and depth 2 is 8 rows.
		var rows = (int)(region.Y * region.Z);
		if (layout.Emulated)
		{
			var width = (int)region.X;
			// Staging in the device layout, packed tight; a new array is zeroed, so the unused
			// channels are written as 0.
			var tmp = new byte[width * rows * layout.DevicePixelBytes];
			fixed (byte* t = tmp)
			{
				Layout.Repack(src, rowPitch, layout.PixelBytes, t, width * layout.DevicePixelBytes, layout.DevicePixelBytes, width, rows);
				// Pitches of 0 tell OpenCL the host rows are tightly packed.
				Native.Check(Native.Cl.EnqueueWriteImage(handle, image.Handle, true, (nuint*)&origin, (nuint*)&region, 0, 0, t, 0, null, null), "clEnqueueWriteImage");
			}
			return;
		}
		var slicePitch = region.Z > 1 ? (nuint)rowPitch * region.Y : 0;
		Native.Check(Native.Cl.EnqueueWriteImage(handle, image.Handle, true, (nuint*)&origin, (nuint*)&region, (nuint)rowPitch, slicePitch, src, 0, null, null), "clEnqueueWriteImage");
	}

	private void Read(Image image, Size3 origin, Size3 region, byte* dst, nint rowPitch)
	{
		var layout = image.Layout;
		var rows = (int)(region.Y * region.Z);
		if (layout.Emulated)
		{
			var width = (int)region.X;
			var tmp = new byte[width * rows * layout.DevicePixelBytes];
			fixed (byte* t = tmp)
			{
				Native.Check(Native.Cl.EnqueueReadImage(handle, image.Handle, true, (nuint*)&origin, (nuint*)&region, 0, 0, t, 0, null, null), "clEnqueueReadImage");
				Layout.Repack(t, width * layout.DevicePixelBytes, layout.DevicePixelBytes, dst, rowPitch, layout.PixelBytes, width, rows);
			}
			return;
		}
		var slicePitch = region.Z > 1 ? (nuint)rowPitch * region.Y : 0;
		Native.Check(Native.Cl.EnqueueReadImage(handle, image.Handle, true, (nuint*)&origin, (nuint*)&region, (nuint)rowPitch, slicePitch, dst, 0, null, null), "clEnqueueReadImage");
	}

	public void ModifyImage(IImage2D image, Vector2i origin, Vector2i size, byte[] data, uint offset = 0, uint? rowPitch = null)
	{
		fixed (byte* d = data)
			ModifyImage(image, origin, size, d, offset, rowPitch);
	}

	public void ModifyImage(IImage2D image, Vector2i origin, Vector2i size, byte* data, uint offset = 0, uint? rowPitch = null)
	{
		var img = (Image)image;
		Write(img, Triple(origin.X, origin.Y, 0), Triple(size.X, size.Y, 1), data + offset, (nint)(rowPitch ?? (uint)(size.X * img.Layout.PixelBytes)));
	}

	public void ModifyImage(IImage3D image, Vector3i origin, Vector3i size, byte[] data)
	{
		var img = (Image)image;
		fixed (byte* d = data)
			Write(img, Triple(origin.X, origin.Y, origin.Z), Triple(size.X, size.Y, size.Z), d, size.X * img.Layout.PixelBytes);
	}

	public void ReadImage(IImage2D image, nint destination, uint? rowPitch = null)
	{
		var img = (Image2D)image;
		Read(img, default, Triple(img.Dimensions.X, img.Dimensions.Y, 1), (byte*)destination, (nint)(rowPitch ?? (uint)(img.Dimensions.X * img.Layout.PixelBytes)));
	}

	public void ReadImage(IImage3D image, nint destination)
	{
		var img = (Image3D)image;
		Read(img, default, Triple(img.Dimensions.X, img.Dimensions.Y, img.Dimensions.Z), (byte*)destination, img.Dimensions.X * img.Layout.PixelBytes);
	}

	public void CopyImage(IImage2D source, IImage3D destination, int z)
	{
		var src = (Image2D)source;
		var srcOrigin = Triple(0, 0, 0);
		var dstOrigin = Triple(0, 0, z);
		var region = Triple(src.Dimensions.X, src.Dimensions.Y, 1);
		Native.Check(Native.Cl.EnqueueCopyImage(handle, src.Handle, ((Image3D)destination).Handle, (nuint*)&srcOrigin, (nuint*)&dstOrigin, (nuint*)&region, 0, null, null), "clEnqueueCopyImage");
	}

	public byte* MapImage(IImage2D image, Vector2i origin, Vector2i region, MapAccess access, out uint rowPitch)
	{
		var img = (Image2D)image;
		var o = Triple(origin.X, origin.Y, 0);
		var r = Triple(region.X, region.Y, 1);
		byte* mapped;
		if (img.Layout.Emulated)
		{
			// Mapped through host staging memory in the two-channel layout.
			rowPitch = (uint)(region.X * img.Layout.PixelBytes);
			// Zeroed so that bytes a WriteOnly map leaves unwritten go back to the image as 0.
			mapped = (byte*)NativeMemory.AllocZeroed(rowPitch * (nuint)region.Y);
			if (access != MapAccess.WriteOnly)
				Read(img, o, r, mapped, (nint)rowPitch);
		}
		else
		{
			nuint pitch, slicePitch;
			int error;
			var flags = access switch { MapAccess.ReadOnly => MapFlags.Read, MapAccess.WriteOnly => MapFlags.Write, _ => MapFlags.Read | MapFlags.Write };
			mapped = (byte*)Native.Cl.EnqueueMapImage(handle, img.Handle, true, flags, (nuint*)&o, (nuint*)&r, &pitch, &slicePitch, 0, null, null, &error);
			Native.Check(error, "clEnqueueMapImage");
			rowPitch = (uint)pitch;
		}
		// Recorded on both paths; emulated unmaps need the region and access back.
		lock (staging)
			staging[(nint)mapped] = (img, origin, region, access);
		return mapped;
	}

	public void UnmapImage(IImage2D image, byte* mapped)
	{
		(Image2D Image, Vector2i Origin, Vector2i Region, MapAccess Access) map;
		lock (staging)
			staging.Remove((nint)mapped, out map);
		var img = (Image2D)image;
		if (img.Layout.Emulated)
		{
			// Only maps that could have changed the pixels are written back; the staging memory is
			// freed either way.
			if (map.Access != MapAccess.ReadOnly)
				Write(img, Triple(map.Origin.X, map.Origin.Y, 0), Triple(map.Region.X, map.Region.Y, 1), mapped, map.Region.X * img.Layout.PixelBytes);
			NativeMemory.Free(mapped);
			return;
		}
		nint done;
		Native.Check(Native.Cl.EnqueueUnmapMemObject(handle, img.Handle, mapped, 0, null, &done), "clEnqueueUnmapMemObject");
		// Waits so the pixels are in the image when this returns, as the emulated path's blocking
		// write ensures.
		Native.Cl.WaitForEvents(1, &done);
		Native.Cl.ReleaseEvent(done);
	}

	public T[] ReadImagePixel<T>(IImage2D image, Vector2i coord) where T : unmanaged
	{
		var img = (Image2D)image;
		var layout = img.Layout;
		// T must match one channel: byte for 8-bit, ushort for 16-bit formats including half
		// float, float for 32-bit.
		if (sizeof(T) != layout.ChannelBytes)
			throw new ArgumentException($"{typeof(T).Name} does not match the channels of {img.Format}.");
		var result = new T[layout.Channels];
		fixed (T* r = result)
			Read(img, Triple(coord.X, coord.Y, 0), Triple(1, 1, 1), (byte*)r, layout.PixelBytes);
		return result;
	}

	public T[] ReadImagePixel<T>(IImage2D image, ref Vector2 normalizedCoord) where T : unmanaged
	{
		var dims = image.Dimensions;
		// Floor then clamp: 1.0 maps to the last pixel, not one past it; 0.5 on width 1920 gives
		// 960.
		var coord = new Vector2i(
			Math.Clamp((int)MathF.Floor(normalizedCoord.X * dims.X), 0, dims.X - 1),
			Math.Clamp((int)MathF.Floor(normalizedCoord.Y * dims.Y), 0, dims.Y - 1));
		return ReadImagePixel<T>(image, coord);
	}

	public void Memset(IImage2D image, Vector4 color)
	{
		var img = (Image2D)image;
		var fill = color;
		var origin = Triple(0, 0, 0);
		var region = Triple(img.Dimensions.X, img.Dimensions.Y, 1);
		Native.Check(Native.Cl.EnqueueFillImage(handle, img.Handle, &fill, (nuint*)&origin, (nuint*)&region, 0, null, null), "clEnqueueFillImage");
	}

	public void CopyNativeImage(nint source, Vector2i sourceOrigin, IImage2D destination, Vector2i destinationOrigin, Vector2i region)
	{
		var dst = (Image2D)destination;
		var so = Triple(sourceOrigin.X, sourceOrigin.Y, 0);
		var dOrigin = Triple(destinationOrigin.X, destinationOrigin.Y, 0);
		var r = Triple(region.X, region.Y, 1);
		if (!dst.Layout.Emulated)
		{
			Native.Check(Native.Cl.EnqueueCopyImage(handle, source, dst.Handle, (nuint*)&so, (nuint*)&dOrigin, (nuint*)&r, 0, null, null), "clEnqueueCopyImage");
			return;
		}
		// The source holds a format the destination only emulates (e.g. CL_RG): go through the host.
		nuint elementSize;
		Native.Check(Native.Cl.GetImageInfo(source, ImageInfo.ElementSize, (nuint)sizeof(nuint), &elementSize, null), "clGetImageInfo");
		// The pitch comes from the source's own element size, which can differ from the
		// destination's host pixel size.
		var pitch = region.X * (int)elementSize;
		var tmp = new byte[pitch * region.Y];
		fixed (byte* t = tmp)
		{
			Native.Check(Native.Cl.EnqueueReadImage(handle, source, true, (nuint*)&so, (nuint*)&r, (nuint)pitch, 0, t, 0, null, null), "clEnqueueReadImage");
			// When the source pixel matches the device layout the bytes go straight in; otherwise
			// they are taken as the two-channel host layout and repacked.
			if ((int)elementSize == dst.Layout.DevicePixelBytes)
				Native.Check(Native.Cl.EnqueueWriteImage(handle, dst.Handle, true, (nuint*)&dOrigin, (nuint*)&r, (nuint)pitch, 0, t, 0, null, null), "clEnqueueWriteImage");
			else
				Write(dst, dOrigin, r, t, pitch);
		}
	}

	// Without GL sharing the image is a plain CL image: nothing to acquire.
	public void AcquireTextureObject(Render.IContext context, IImage2D image)
	{
	}

	/// <summary>
	/// No GL sharing, so release only waits for the queue, leaving the image complete for the
	/// reader.
	/// </summary>
	public void ReleaseTextureObject(IImage2D image) => WaitForComplete();

	public void WaitForComplete() => Native.Check(Native.Cl.Finish(handle), "clFinish");

	public void Flush() => Native.Cl.Flush(handle);

	public void AsyncWaitForComplete(out nint completionEvent)
	{
		nint marker;
		// The marker completes when all work queued so far does; the flush submits it.
		Native.Check(Native.Cl.EnqueueMarkerWithWaitList(handle, 0, null, &marker), "clEnqueueMarkerWithWaitList");
		Native.Cl.Flush(handle);
		lock (events)
		{
			foreach (var (token, e) in events.ToArray())
			{
				int status;
				// Sweeps finished events: status 0 is complete and below 0 an error; either way
				// the token is dropped, and RetainEvent then returns 0.
				if (Native.Cl.GetEventInfo(e, EventInfo.CommandExecutionStatus, sizeof(int), &status, null) != 0 || status <= 0)
				{
					events.Remove(token);
					Native.Cl.ReleaseEvent(e);
				}
			}
			completionEvent = (nint)(++lastToken);
			events[completionEvent] = marker;
		}
	}

	/// <summary>
	/// The retained CL event behind a token, or 0 when it has completed or is unknown.
	/// </summary>
	public static nint RetainEvent(nint? token)
	{
		// Token 0 and null mean there is nothing to wait for.
		if (token is not { } t || t == 0)
			return 0;
		lock (events)
		{
			if (!events.TryGetValue(t, out var e))
				return 0;
			// Retained inside the lock so the sweep cannot release it before the caller uses it;
			// the caller must release it.
			Native.Cl.RetainEvent(e);
			return e;
		}
	}

	public void Dispose()
	{
		var h = Interlocked.Exchange(ref handle, 0);
		if (h == 0)
			return;
		Native.Cl.Finish(h);
		Native.Cl.ReleaseCommandQueue(h);
	}
}
