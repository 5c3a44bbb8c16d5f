namespace Octopus.Colori.Core.Maths.Color;

/// <summary>
/// Light sources, numbered as the EXIF LightSource tag.
/// </summary>
public enum Illuminant
{
	Daylight = 1,
	Fluorescent = 2,
	Tungsten = 3,
	Flash = 4,
	FineWeather = 9,
	CloudyWeather = 10,
	Shade = 11,
	DaylightFluorescent = 12,
	DayWhiteFluorescent = 13,
	CoolWhiteFluorescent = 14,
	WhiteFluorescent = 15,
	WarmWhiteFluorescent = 16,
	StandardLightA = 17,
	StandardLightB = 18,
	StandardLightC = 19,
	D55 = 20,
	D65 = 21,
	D75 = 22,
	D50 = 23,
	ISOStudioTungsten = 24
}
