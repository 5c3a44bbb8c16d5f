namespace Octopus.Colori.UI.OpenGL;

/// <summary>
/// The kernels of the UI's compute programs (Compositor, Waveform and Vectorscope), named as in
/// their .cl resources.
/// </summary>
public enum Kernel
{
	BlitRgbToRgb,
	BlitLumaChromaToRgb,
	BlitYuvToRgb,
	BlitYuyvToRgb,
	BlitUyvyToRgb,
	BlitUyvaToRgb,
	WaveformResetRgb,
	WaveformAccumulateRgb,
	WaveformFormatRgbx,
	WaveformChannelFormatRgbx,
	VectorscopeResetRgb,
	VectorscopeAccumulateRgb,
	VectorscopeFormatRgbx,
}
