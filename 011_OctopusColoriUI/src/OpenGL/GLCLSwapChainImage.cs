using Avalonia;
using Avalonia.OpenGL;
using Avalonia.Rendering.Composition;
using Octopus.Colori.GPU;
using Octopus.Colori.GPU.Compute;
using OpenTK.Mathematics;
using Silk.NET.OpenGL;

namespace Octopus.Colori.UI.OpenGL;

internal interface IGLCLTexture
{
    IImage2D ComputeImage { get; }
}

internal interface IGLCLSwapchainImage : ISwapchainImage, IGLCLTexture
{
}

/// <summary>
/// A GL texture the compositor shows and a compute image of the same size that each frame is
/// computed into. Without GL sharing in the compute device the frame is copied into the texture
/// when presented.
/// </summary>
internal class GLCLSwapChainImage : IGLCLSwapchainImage
{
    private readonly ICompositionGpuInterop _interop;
    private readonly CompositionDrawingSurface _target;
    private readonly ICompositionImportableOpenGlSharedTexture _texture;
    private readonly IContext _computeContext;
    private readonly GL _gl;
    private ICompositionImportedGpuImage? _imported;

    public IImage2D ComputeImage { get; }
    public PixelSize Size => _texture.Size;
    public Task? LastPresent { get; private set; }

    public GLCLSwapChainImage(IGlContext context, IOpenGlTextureSharingRenderInterfaceContextFeature sharingFeature, PixelSize size,
        ICompositionGpuInterop interop, CompositionDrawingSurface target, IContext computeContext)
    {
        _interop = interop;
        _target = target;
        _computeContext = computeContext;
        _texture = sharingFeature.CreateSharedTextureForComposition(context, size);
        _gl = GL.GetApi(context.GlInterface.GetProcAddress);
        var dimensions = new Vector2i(size.Width, size.Height);
        ComputeImage = computeContext.CreateImage(ref dimensions, Format.RGBA8_UNorm, MemoryDeviceAccess.WriteOnly, MemoryHostAccess.Read);
    }

    public void BeginDraw()
    {
    }

    /// <summary>
    /// Runs with the shared GL context current, after the frame's compute work has finished.
    /// Compute rows and texture rows have the same order (row 0 is the bottom of the picture).
    /// </summary>
    public unsafe void Present()
    {
        var queue = _computeContext.DefaultQueue;
        var pixels = queue.MapImage(ComputeImage, Vector2i.Zero, ComputeImage.Dimensions, MapAccess.ReadOnly, out var rowPitch);
        try
        {
            _gl.BindTexture(TextureTarget.Texture2D, (uint)_texture.TextureId);
            _gl.PixelStore(PixelStoreParameter.UnpackRowLength, (int)rowPitch / 4);
            _gl.TexSubImage2D(TextureTarget.Texture2D, 0, 0, 0, (uint)Size.Width, (uint)Size.Height, PixelFormat.Rgba, PixelType.UnsignedByte, pixels);
            _gl.PixelStore(PixelStoreParameter.UnpackRowLength, 0);
            _gl.BindTexture(TextureTarget.Texture2D, 0);
            // The compositor reads the texture from its own context.
            _gl.Finish();
        }
        finally
        {
            queue.UnmapImage(ComputeImage, pixels);
        }
        _imported ??= _interop.ImportImage(_texture);
        LastPresent = _target.UpdateAsync(_imported);
    }

    public async ValueTask DisposeAsync()
    {
        // The compositor may still use the texture: release its import first.
        if (_imported != null)
        {
            try
            {
                await _imported.DisposeAsync();
            }
            catch
            {
                // Ignore
            }
        }
        _texture.Dispose();
        ComputeImage.Dispose();
    }
}
