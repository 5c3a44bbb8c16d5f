using Avalonia.OpenGL;
using OpenTK.Mathematics;
using static Avalonia.OpenGL.GlConsts;

namespace Octopus.Colori.GPU.OpenGL.Render;

/// <summary>
/// The OpenGL render context of a surface, made while the surface's GL context is current.
/// </summary>
public sealed class Context : GPU.Render.IContext
{
	private const int GL_SHADING_LANGUAGE_VERSION = 0x8B8C;

	public GPU.Render.Api Api => GPU.Render.Api.OpenGL;
	public string ApiVersion { get; }
	public string ApiRenderer { get; }
	public string ApiVendor { get; }
	public string ApiShadingLanguageVersion { get; }

	public GPU.Render.ISurface Surface { get; }
	public Vector3 BackgroundColor { get; set; }

	public event Action? ForceRender;

	public Context(GPU.Render.ISurface surface, GlInterface gl)
	{
		Surface = surface;
		ApiVersion = gl.GetString(GL_VERSION) ?? "";
		ApiRenderer = gl.GetString(GL_RENDERER) ?? "";
		ApiVendor = gl.GetString(GL_VENDOR) ?? "";
		ApiShadingLanguageVersion = gl.GetString(GL_SHADING_LANGUAGE_VERSION) ?? "";
	}

	/// <summary>
	/// Asks the surface for another frame.
	/// </summary>
	public void RequestRender() => ForceRender?.Invoke();

	public void Dispose() => ForceRender = null;
}
