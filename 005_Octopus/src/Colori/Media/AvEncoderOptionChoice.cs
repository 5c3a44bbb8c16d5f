/*
 * Describes a choice option with its selectable entries. Default stays settable so a preset can
 * replace it after the option is built.
 */
using Octopus.Colori.Core;

namespace Octopus.Colori.Media;

class AvEncoderOptionChoice : IMediaEncoderOptionChoice
{
	public required string                     Label { get; init; }
	public required string                     Id { get; init; }
	public string?                             Category { get; init; }
	public string?                             Description { get; init; }
	public required IMediaEncoderOption[]      Choices { get; init; }
	public required IMediaEncoderOption        Default { get; set; }
}
