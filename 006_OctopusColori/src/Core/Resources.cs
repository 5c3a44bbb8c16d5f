namespace Octopus.Colori.Core;

public static class Resources
{
	/// <summary>
	/// On macOS the Resources folder beside the executable's folder is used when it exists,
	/// otherwise the base directory; Windows and Linux use the program's folder, other platforms throw.
	/// </summary>
	public static string BaseDirectory
	{
		get
		{
			if (OperatingSystem.IsWindows() || OperatingSystem.IsLinux())
			{
				return AppContext.BaseDirectory;
			}
			else if (OperatingSystem.IsMacOS())
			{
				var test = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources"));
				return Directory.Exists(test) ? test : AppContext.BaseDirectory;
			}
			else
			{
				throw new PlatformNotSupportedException();
			}
		} 
	}
}
