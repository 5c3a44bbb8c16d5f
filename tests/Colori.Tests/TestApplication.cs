/*
 * Stands in for the application in tests without a window: settable services, fixed product
 * strings, and data, log and session paths under a temporary folder each instance creates.
 * CreateComputeContext stores the context and then raises ComputeContextCreated.
 */
using Octopus.Colori.Core;
using Octopus.Colori.Core.Share;
using Octopus.Colori.GPU.Compute;

namespace Octopus.Colori.Tests;

/// <summary>
/// What App hands the parts as IApplication, for tests that run without the window: its data
/// folder is a fresh temporary one.
/// </summary>
public sealed class TestApplication : IApplication
{
	public IClipboard Clipboard { get; set; } = null!;
	public ILicense License { get; set; } = null!;
	public ITheme Theme { get; set; } = null!;
	public IContext ComputeContext { get; set; } = null!;
	public event EventHandler<IContext>? ComputeContextCreated;
	public event EventHandler<IContext>? ComputeContextDestroyed;
	public event EventHandler<ITheme>? ThemeChanged;
	public GPU.Render.IContext RenderContext => null!;
	public IReadOnlyCollection<IExternalHost> ExternalHosts => [];
	public string ProductId => "colori";
	public string ProductName => "OCTOPUS Colori";
	public string ProductVersion => "1.0.0";
	public string ProductBuildVersion => "1.0.0";
	public string ProductCopyright => "";
	public Hosts Hosts { get; init; } = new();
	/// <summary>
	/// The trailing slash makes the Uri a folder, so the relative "Logs/" and "Session.json"
	/// resolve inside it, e.g. .../colori-tests1/Logs/, rather than replacing its last segment.
	/// </summary>
	public Uri LocalApplicationDataPath { get; init; } = new(Directory.CreateTempSubdirectory("colori-tests").FullName + "/");
	public Uri LogPath => new(LocalApplicationDataPath, "Logs/");
	public Uri SessionJsonPath => new(LocalApplicationDataPath, "Session.json");

	public void CreateComputeContext(IContext context)
	{
		// Stored before the event fires, so a handler reading ComputeContext gets the new context.
		ComputeContext = context;
		ComputeContextCreated?.Invoke(this, context);
	}
}
