/*
 * Wraps an existing OpenGL 2D texture name as an ITexture with a fixed size, a fixed format and
 * nearest filtering, and does not release the GL object on disposal.
 */
using OpenTK.Mathematics;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Render;
using TextureTarget = Silk.NET.OpenGL.TextureTarget;


namespace Octopus.Colori.UI.OpenGL;

internal class GLTexture : ITexture
{
	public Vector2i Dimensions { get; private set; }
	public Format Format { get; private set; }
	public string? Name { get; private set; }
	public TextureFilter Filter => TextureFilter.Nearest;
	public nint NativeHandle { get; private set; } // GLTexture ID
	public nint NativeType => (nint) TextureTarget.Texture2D;
	public bool Valid { get; private set; }
	
	public GLTexture(int textureId, Vector2i dimensions, Format format, string? name = null)
	{
		Dimensions = dimensions;
		Format = format;
		Name = name;
		NativeHandle = textureId;
		Valid = true;
	}
	
	public void Dispose()
	{
		// Not used
	}

	public void Modify(IContext context, Vector2i origin, Vector2i size, byte[] imageData, uint imageDataOffset = 0)
	{
		// Texture contents cannot be uploaded through this wrapper; every call fails with
		// NotSupportedException.
		throw new NotSupportedException();
    }
}
