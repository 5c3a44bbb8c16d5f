/*
 * Holds a fixed label and id pair, with an optional category, used as one selectable entry inside
 * a choice option.
 */
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

class AvEncoderOption : IMediaEncoderOption
{
	public string Label { get; }
	public string Id { get; }
	public string? Category { get; }

	public string? Description { get; }

	internal AvEncoderOption(string label, string id, string? category = null)
	{
		Label       = label;
		Id          = id;
		Category    = category;
	}
}
