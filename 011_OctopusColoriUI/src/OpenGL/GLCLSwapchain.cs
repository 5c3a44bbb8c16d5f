/*
 * Specialises the generic swapchain for images shared between an OpenGL context and a compute
 * context. CreateImage builds each GLCLSwapChainImage from the stored GL context, sharing feature
 * and composition target. BeginDraw exposes the current image as an IGLCLTexture together with the
 * handle that ends the draw.
 */
using Avalonia;
using Avalonia.OpenGL;
using Avalonia.Rendering;
using Avalonia.Rendering.Composition;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.UI.OpenGL;

internal class GLCLSwapchain : SwapchainBase<IGLCLSwapchainImage>
{
    private readonly IGlContext _context;
    private readonly IOpenGlTextureSharingRenderInterfaceContextFeature _sharingFeature;
    private readonly Func<IContext> _computeContextProvider;
    
    public GLCLSwapchain(IGlContext context, ICompositionGpuInterop interop, CompositionDrawingSurface target, IOpenGlTextureSharingRenderInterfaceContextFeature sharingFeature, Func<IContext> computeContextProvider) 
        : base(interop, target)
    {
        _context = context;
        _sharingFeature = sharingFeature;
        _computeContextProvider = computeContextProvider;
    }

    protected override IGLCLSwapchainImage CreateImage(PixelSize size)
    {
        // The provider is called once per created image, not once per swapchain.
        return new GLCLSwapChainImage(_context, _sharingFeature, size, Interop, Target, _computeContextProvider());
    }

    public IDisposable BeginDraw(PixelSize size, out IGLCLTexture texture)
    {
        var resultInterface = BeginDrawCore(size, out var result);
        texture = result;
        return resultInterface;
    }
}
