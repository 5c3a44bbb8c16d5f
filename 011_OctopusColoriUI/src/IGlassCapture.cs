using SkiaSharp;

namespace Octopus.Colori.UI
{
    /// <summary>
    /// A snapshot of what lies behind the glass panels, taken at the next render after Capture.
    /// </summary>
    public interface IGlassCapture : IDisposable
    {
        SKImage? CaptureResult { get; }

        void Capture();
    }
}
