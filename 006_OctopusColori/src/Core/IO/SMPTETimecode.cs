namespace Octopus.Colori.Core.IO;

/// <summary>
/// A timecode as its binary-coded decimal fields: each field's tens and units digits.
/// </summary>
public struct SMPTETimecode
{
	public byte FrameTens, FrameUnits, SecondTens, SecondUnits, MinuteTens, MinuteUnits, HourTens, HourUnits;
	public bool DropFlag;
}
