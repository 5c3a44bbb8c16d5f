/*
 * Immutable integer fraction used for aspect ratios and frame rates. Equality compares numerator
 * and denominator exactly, so 1/2 and 2/4 are different values.
 */
namespace Octopus.Colori.Core.Maths;

public readonly struct Rational : IEquatable<Rational>
{
	public int Numerator { get; init; } = 0;
	public int Denominator { get; init; } = 0;
	public Rational()
	{
		Numerator = 0;
		Denominator = 0;
	}
	public Rational( int numerator, int denominator )
	{
		Numerator = numerator;
		Denominator = denominator;
	}

	/// <summary>
	/// n/0 with n nonzero counts as infinity, while 0/0 reports IsZero instead.
	/// </summary>
	public bool IsInfinity => Numerator != 0 && Denominator == 0;

	public bool IsZero => Numerator == 0;

	public Rational Transpose() => new( Denominator, Numerator );

	public double ToSingle() => (double)Numerator / (double)Denominator;

	public double ToDouble() => (double)Numerator / (double)Denominator;

	/// <summary>
	/// Timecode relies on this exact match to recognise 30000/1001 and 60000/1001; 2997/100 would
	/// not match.
	/// </summary>
	public bool Equals( Rational other ) => Numerator == other.Numerator && Denominator == other.Denominator;

	public override bool Equals( object obj ) => obj is Rational other && Equals( other );

	public static bool operator ==( Rational left, Rational right ) => left.Equals( right );

	public static bool operator !=( Rational left, Rational right ) => !left.Equals( right );

	public override int GetHashCode() => HashCode.Combine( Numerator, Denominator );

	public override string ToString() => $"{Numerator}/{Denominator} ({ToSingle():n2})";

	/// <summary>
	/// minimal prints only the decimal value to three places, e.g. 16/9 gives 1.778.
	/// </summary>
	public string ToString( bool minimal ) => minimal ? ToSingle().ToString( "n3" ) : ToString();
}
