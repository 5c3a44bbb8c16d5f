namespace Octopus.Colori.UI;

public enum ZoomMode
{
	FitWindow,
	FitSpace,
	Free,
}

/// <summary>
/// What a zoom change moved; Mode is the first so a fresh array reports a mode change.
/// </summary>
public enum ZoomStateChange
{
	Mode,
	Origin,
	Percent,
}

public enum SliderStyle
{
	Fill,
	Handle,
}

public enum ColorPickerStyle
{
	Dropper,
	DropperAndSwatch,
}

public enum BusyAnimationStyle
{
	Spin,
}

public static class ZoomModeExtensions
{
	public static string Label(this ZoomMode mode, bool shortLabel) => mode switch
	{
		ZoomMode.FitWindow => shortLabel ? "Fit" : "Fit to Window",
		ZoomMode.FitSpace => shortLabel ? "Fill" : "Fit to Space",
		_ => shortLabel ? "Free" : "Free Zoom",
	};
}
