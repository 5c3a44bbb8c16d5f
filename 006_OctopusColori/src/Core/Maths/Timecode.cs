/*
 * Holds a frame, second, minute and optional hour timecode and converts between it and a frame
 * count. Constructors take explicit fields, a frame count at an integer or Rational rate, or an
 * SMPTETimecode's tens and units digits; TotalFrames turns a timecode back into a count, and three
 * methods format it as text. Drop-frame counting is handled only for exactly 30000/1001 and
 * 60000/1001.
 */
namespace Octopus.Colori.Core.Maths;

using Octopus.Colori.Core.IO;
using System;
using System.Text;

public struct Timecode
{
	public uint Frame { get; private set; }
	public ushort Second { get; private set; }
	public uint Minute { get; private set; }
	/// <summary>
	/// Null means no hour field: Minute then holds the running total, and the strings leave the
	/// hour out.
	/// </summary>
	public ushort? Hour { get; private set; }
	public bool DropFrame { get; private set; }

	public Timecode( uint frame, ushort second, uint minute, ushort? hour = null, bool dropFrame = false )
	{
		Frame = frame;
		Second = second;
		Minute = minute;
		Hour = hour;
		DropFrame = dropFrame;
	}

	/// <summary>
	/// A zero framerate leaves every count at 0; e.g. 1000 frames at 24 gives 41 seconds and 16
	/// frames, shown as 00:41:16.
	/// </summary>
	public Timecode( ulong frames, uint framerate, bool dropFrame = false, bool useHours = false )
	{
		if ( framerate != 0 )
		{
			var secs = frames / framerate;
			Frame = (ushort)(frames - secs * framerate);

			Minute = (uint)(secs / 60);
			Second = (ushort)(secs - Minute * 60);
		}

		if ( useHours )
		{
			Hour = (ushort)(Minute / 60);
			Minute %= 60;
		}

		DropFrame = dropFrame;
	}

	/// <summary>
	/// Each field is rebuilt from its tens and units digits, so tens 2 and units 3 give 23.
	/// </summary>
	public Timecode( in SMPTETimecode timeCode )
	{
		Frame = (ushort)(timeCode.FrameTens * 10 + timeCode.FrameUnits);
		Second = (ushort)(timeCode.SecondTens * 10 + timeCode.SecondUnits);
		Minute = (ushort)(timeCode.MinuteTens * 10 + timeCode.MinuteUnits);
		Hour = (ushort)(timeCode.HourTens * 10 + timeCode.HourUnits);
		DropFrame = timeCode.DropFlag;
	}

	/// <summary>
	/// A zero or infinite rate returns with every field at its default; dropFrame defaults to true
	/// only for 30000/1001 or 60000/1001.
	/// </summary>
	public Timecode( ulong frames, in Rational framerate, bool? dropFrame = null, bool useHours = false )
	{
		if ( framerate.IsInfinity || framerate.IsZero )
			return;

		dropFrame ??= framerate == new Rational( 30000, 1001 ) || framerate == new Rational( 60000, 1001 );
		DropFrame = (bool)dropFrame;

		// Forcing dropFrame at any other rate returns early, leaving the counts at zero but
		// DropFrame set.
		if ( dropFrame.Value )
		{
			long dropFrames;
			long framesPerUnit;
			if ( framerate == new Rational( 30000, 1001 ) )
			{
				dropFrames = 2;
				// A ten-minute block at 30000/1001 holds 17982 frames: 18000 minus 2 for each of
				// the nine minutes not divisible by ten.
				framesPerUnit = 30 * 60 * 10 - 9 * dropFrames;
			}
			else if ( framerate == new Rational( 60000, 1001 ) )
			{
				dropFrames = 4;
				framesPerUnit = 60 * 60 * 10 - 9 * dropFrames;
			}
			else
				return;

			var units = (long)frames / framesPerUnit;
			var rest = (long)frames % framesPerUnit;

			// Adds back the skipped labels: 9 × dropFrames per whole ten-minute block plus
			// dropFrames per minute boundary crossed in the remainder. E.g. 1800 frames: units 0,
			// rest 1800, (1800 − 2) / 1798 = 1, so frames becomes 1802, shown as 01:00;02.
			frames += (ulong)(9 * dropFrames * units + dropFrames * ((rest - dropFrames) / (framesPerUnit / 10)));

			// The adjusted count is split at the rounded nominal rate, 30 or 60.
			var fps = (long)Math.Round( framerate.ToDouble() );
			Frame = (ushort)((long)frames % fps);
			Second = (ushort)((long)frames / fps % 60);
			if ( useHours )
			{
				Minute = (uint)((long)frames / (fps * 60) % 60);
				// Hours wrap at 24 only in this drop-frame path.
				Hour = (ushort)((long)frames / (fps * 60 * 60) % 24);
			}
			else
			{
				Minute = (uint)((long)frames / (fps * 60));
			}
		}
		else
		{
			// Splits at the rounded rate, so 24000/1001 counts as 24 frames per second.
			var fps = (ulong)Math.Round( framerate.ToDouble() );
			var secs = frames / fps;

			Frame = (ushort)(frames - secs * fps);
			Minute = (uint)(secs / 60);
			Second = (ushort)(secs - Minute * 60);

			if ( useHours )
			{
				Hour = (ushort)(Minute / 60);
				Minute %= 60;
			}
		}
	}

	/// <summary>
	/// DropFrame keeps its value.
	/// </summary>
	public void Reset()
	{
		Frame = 0;
		Second = 0;
		Minute = 0;
		Hour = null;
	}

	/// <summary>
	/// Drop-frame puts ';' before the frames; fields pad to two digits and grow past two when
	/// larger.
	/// </summary>
	public override string ToString()
	{
		string result = string.Empty;

		if(Hour is not null)
			result += Hour.Value.ToString("D2") + ":";

		result += Minute.ToString("D2") + ":"
				  + Second.ToString("D2");

		result += DropFrame ? ";" : ":";
		result += Frame.ToString("D2");

		return result;
	}

	/// <summary>
	/// Reverses the Rational constructor: drop-frame subtracts dropFrames for every minute not
	/// divisible by ten, e.g. 01:00;02 at 30000/1001 gives 1800 + 2 − 2 = 1800.
	/// </summary>
	public ulong TotalFrames( in Rational framerate )
	{
		if ( framerate.IsInfinity
			|| framerate.IsZero )
			return 0;

		// Without Hour, the hours come from the running minute total.
		var hours = Hour ?? Minute / 60;

		var totalMinutes = (long)(Hour.HasValue ? 60 * Hour.Value + Minute : Minute);
		var minutes = Minute % 60;

		if ( DropFrame )
		{
			if ( framerate == new Rational( 30000, 1001 ) )
			{
				return 30 * 60 * 60 * hours
					   + 30 * 60 * minutes
					   + (ulong)(30 * Second)
					   + Frame
					   - 2 * (ulong)(totalMinutes - totalMinutes / 10);
			}
			else if ( framerate == new Rational( 60000, 1001 ) )
			{
				return 60 * 60 * 60 * hours
					   + 60 * 60 * minutes
					   + (ulong)(60 * Second)
					   + Frame
					   - 4 * (ulong)(totalMinutes - totalMinutes / 10);
			}
		}

		// Non-drop timecodes, and drop-frame flags at other rates, give a plain count at the
		// rounded rate.
		var fps = (ulong)Math.Round( framerate.ToDouble() );

		return Frame
			   + Second * fps
			   + (ulong)totalMinutes * 60 * fps;
	}

	/// <summary>
	/// Gives the same text as ToString, built with a StringBuilder.
	/// </summary>
	public string FullPrint()
	{
		var sb = new StringBuilder();

		if ( Hour is not null )
			sb.Append( Hour.Value.ToString( "D2" ) + ":" );

		sb.Append( Minute.ToString( "D2" ) + ":" );

		sb.Append( Second.ToString( "D2" ) );
		sb.Append( DropFrame ? ";" : ":" );
		sb.Append( Frame.ToString( "D2" ) );

		return sb.ToString();
	}

	/// <summary>
	/// Hides a zero hour, leaves minutes unpadded and omits frames unless showFrames is set, e.g.
	/// 0:41.
	/// </summary>
	public string PrettyPrint( bool showFrames = false )
	{
		var sb = new StringBuilder();

		if ( Hour is not null )
		{
			if(Hour.Value > 0)
				sb.Append( Hour.Value.ToString( "D2" ) + ":" );
		}

		sb.Append( Minute.ToString( "D1" ) + ":" );

		sb.Append( Second.ToString( "D2" ) );

		if ( showFrames )
		{
			sb.Append( DropFrame ? ";" : ":" );
			sb.Append( Frame.ToString( "D2" ) );
		}

		return sb.ToString();
	}
}
