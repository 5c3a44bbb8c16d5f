/*
 * Numeric WebP quality option returned by ImageEncoder.Options for Codec.WebP, ranging 0 to 100
 * with default 75.
 */
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

internal sealed class WebPQualityOption : IMediaEncoderOptionNumeric
{
    public int Default => 75;
    public int Min => 0;
    public int Max => 100;
    public string Label => "Quality";
    public string Id => "webp-quality";
    public string? Category => null;
    public string Description => "WebP image quality ranging from 0 (lowest) to 100 (highest)";
}
