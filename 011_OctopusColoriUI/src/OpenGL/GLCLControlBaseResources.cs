/*
 * Sets up and owns the OpenGL side of a control that draws compute output into a composition
 * surface. TryCreate makes a shared GL context and, only when that works, builds a GLCLSwapchain
 * bound to that context and surface. Each frame, BeginDraw makes the context current and hands out
 * a swapchain image's compute image, and disposing the returned handle ends the frame.
 * DisposeAsync tears down the surface, then the swapchain, then the context.
 */
using Avalonia;
using Avalonia.OpenGL;
using Avalonia.OpenGL.Controls;
using Avalonia.Rendering.Composition;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.UI.OpenGL;

internal class GLCLControlBaseResources : IAsyncDisposable
{
	private readonly GLCLSwapchain _swapchain;
	public IGlContext? Context { get; private set; }
	public CompositionDrawingSurface Surface { get; }

	public static GLCLControlBaseResources? TryCreate(
        CompositionDrawingSurface surface,
        ICompositionGpuInterop interop,
        IOpenGlTextureSharingRenderInterfaceContextFeature feature,
        Func<IContext> computeContextProvider)
    {
        // Both a thrown exception and a null result are logged and turned into a null return, so
        // callers check for null rather than catch.
        IGlContext context;
        try
        {
            context = feature.CreateSharedContext();
        }
        catch (Exception e)
        {
            Avalonia.Logging.Logger.TryGet(Avalonia.Logging.LogEventLevel.Error, "OpenGL")?
                .Log(nameof(OpenGlControlBase), "Unable to initialize OpenGL: unable to create additional OpenGL context: {exception}", e);
            return null;
        }

        if (context == null)
            {
                Avalonia.Logging.Logger.TryGet(Avalonia.Logging.LogEventLevel.Error, "OpenGL")?
                    .Log(nameof(OpenGlControlBase), "Unable to initialize OpenGL: unable to create additional OpenGL context.");
                return null;
            }

        return new GLCLControlBaseResources(context, surface, interop, feature, computeContextProvider);
    }
    
    private GLCLControlBaseResources(IGlContext context, CompositionDrawingSurface surface, ICompositionGpuInterop interop, IOpenGlTextureSharingRenderInterfaceContextFeature feature, Func<IContext> computeContextProvider)
    {
        Context = context;
        Surface = surface;
        _swapchain = new(context, interop, Surface, feature, computeContextProvider);
    }
    
    public IDisposable BeginDraw(PixelSize size, out IImage2D computeImage)
    {
        // The returned handle restores whichever context was current before; it is disposed on
        // failure below, or when the caller disposes the returned handle.
        var restoreContext = Context!.EnsureCurrent();
        IDisposable? imagePresent = null;
        bool success = false;
        try
        {
            imagePresent = _swapchain.BeginDraw(size, out var texture);
            computeImage = texture.ComputeImage;
            // Set only after every step succeeded; otherwise the finally block releases the image
            // and the context switch before the exception propagates.
            success = true;
            return new ActionDisposable(() =>
            {
                try
                {
                    // Queued GL commands are flushed before the image is handed back, and the
                    // previous context is restored even if that fails.
                    Context.GlInterface.Flush();
                    imagePresent.Dispose();
                }
                finally
                {
                    restoreContext.Dispose();
                }
            });
        }
        finally
        {
            if (!success)
            {
                imagePresent?.Dispose();
                restoreContext.Dispose();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        var context = Context;
        // Teardown runs only while a context exists and is not lost; Context is then nulled, so a
        // second call does nothing.
        if (context is { IsLost: false })
        {
            Surface.Dispose();
            await _swapchain.DisposeAsync();
            Context!.Dispose();
            Context = null;
        }
    }
}
