/*
 * Declares the contracts a renderer works through. A surface exposes its current context and pixel
 * dimensions and raises events when render contexts are created and destroyed. A context reports
 * which graphics API backs it and can ask for a frame. A texture rewrites a rectangle of its
 * pixels through a given context.
 */
using OpenTK.Mathematics;

namespace Octopus.Colori.GPU.Render;

public enum Api
{
	OpenGL,
	Metal
}

public interface IContext : IDisposable
{
	Api Api { get; }
	string ApiVersion { get; }
	string ApiRenderer { get; }
	string ApiVendor { get; }
	string ApiShadingLanguageVersion { get; }

	Vector3 BackgroundColor { get; set; }

	void RequestRender();

	event Action ForceRender;
}

public interface ISurface
{
	IContext Context { get; }
	Vector2i Dimensions { get; }
	bool UpsideDown { get; }

	event EventHandler<IContext> RenderContextCreated;
	event EventHandler<IContext> RenderContextDestroyed;
}

public interface ITexture : IDisposable
{
	Vector2i Dimensions { get; }
	Format Format { get; }
	string? Name { get; }
	TextureFilter Filter { get; }
	nint NativeHandle { get; }
	nint NativeType { get; }
	bool Valid { get; }

	void Modify(IContext context, Vector2i origin, Vector2i size, byte[] imageData, uint imageDataOffset = 0);
}
