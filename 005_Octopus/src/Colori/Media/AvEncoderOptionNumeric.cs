/*
 * Describes an integer option with Min and Max bounds. Only Default can change after construction,
 * which is how presets adjust it.
 */
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

class AvEncoderOptionNumeric : IMediaEncoderOptionNumeric
{
	public required string Label        { get; init; }
	public required string Id           { get; init; }
	public string?         Category     { get; init; }
	public string?         Description { get; init; }
	public required int    Default      { get; set; }

	public required int    Min          { get; init; }
	public required int    Max          { get; init; }
}
