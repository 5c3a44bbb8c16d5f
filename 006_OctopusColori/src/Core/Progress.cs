/*
 * A progress report with optional text, percent and speed; the second constructor lets the percent
 * come first.
 */
namespace Octopus.Colori.Core;

public readonly record struct Progress(string? Information, float? Percent = null, float? Speed = null)
{
	public Progress(float percent, string? information = null, float? speed = null) : this(information, percent, speed)
	{
	}
}
