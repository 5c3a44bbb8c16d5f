using System.Threading;
using Avalonia;
using Avalonia.Rendering.Composition;

namespace Octopus.Colori.UI.OpenGL;

/// <summary>
/// A composition-backed swapchain: images are reused once their last present has completed and
/// another image of the same size is in flight. (Avalonia's own is internal.)
/// </summary>
internal abstract class SwapchainBase<TImage> : IAsyncDisposable where TImage : class, ISwapchainImage
{
    protected ICompositionGpuInterop Interop { get; }
    protected CompositionDrawingSurface Target { get; }
    private readonly List<TImage> _pendingImages = new();

    protected SwapchainBase(ICompositionGpuInterop interop, CompositionDrawingSurface target)
    {
        Interop = interop;
        Target = target;
    }

    private static bool IsBroken(TImage image) => image.LastPresent?.IsFaulted == true;
    private static bool IsReady(TImage image) => image.LastPresent == null || image.LastPresent.Status == TaskStatus.RanToCompletion;

    private TImage? CleanupAndFindNextImage(PixelSize size)
    {
        TImage? firstFound = null;
        var foundMultiple = false;
        for (var c = _pendingImages.Count - 1; c > -1; c--)
        {
            var image = _pendingImages[c];
            var ready = IsReady(image);
            var matches = image.Size == size;
            if (IsBroken(image) || (!matches && ready))
            {
                image.DisposeAsync();
                _pendingImages.RemoveAt(c);
            }
            else if (matches && ready)
            {
                foundMultiple = firstFound != null;
                firstFound ??= image;
            }
        }
        // Reusing the only image of this size could wait on its own present and stall the UI thread.
        return foundMultiple ? firstFound : null;
    }

    protected abstract TImage CreateImage(PixelSize size);

    /// <summary>
    /// The returned handle presents the image.
    /// </summary>
    protected IDisposable BeginDrawCore(PixelSize size, out TImage image)
    {
        var img = CleanupAndFindNextImage(size) ?? CreateImage(size);
        img.BeginDraw();
        _pendingImages.Remove(img);
        image = img;
        return new ActionDisposable(() =>
        {
            img.Present();
            _pendingImages.Add(img);
        });
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var img in _pendingImages)
            await img.DisposeAsync();
        _pendingImages.Clear();
    }
}

internal interface ISwapchainImage : IAsyncDisposable
{
    PixelSize Size { get; }
    Task? LastPresent { get; }
    void BeginDraw();
    void Present();
}

/// <summary>
/// Runs an action on the first Dispose (Avalonia's Disposable.Create is internal).
/// </summary>
internal sealed class ActionDisposable(Action dispose) : IDisposable
{
    private Action? _dispose = dispose;
    public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
}
