/*
 * Represents Adobe Premiere as an external host that effects can be shared to. Find detects an
 * installation: on Windows by checking that the Premiere Pro key under the local-machine registry
 * has any subkeys, and on macOS by asking mdfind for an app whose bundle identifier matches the
 * Premiere pattern. Other platforms, and any failure on macOS, return null. The constructor is
 * private, so Find is the only source of instances. Share clears this host's folder under the
 * application's local data Share directory and then serialises the effect into it as a
 * .colori-effect file.
 */
using Microsoft.Win32;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;
using System.Diagnostics;
using Library = Octopus.Colori.Correction.Effects.Library;

namespace Octopus.Colori.Core.Share;

class Premiere : IExternalHost
{
	public string Label => "Adobe Premiere";
	public string ShortLabel => "Premiere";
	public string Id => "premiere";
	public string PostShareInstructions => "Add 'OCTOPUS Colori Effect' from the Effects panel to your clip and click 'Sync from Colori'.";
	
	Premiere()
	{
	}

	public void Share(IApplication application, PromptEffect effect)
	{
		var path = Path.Combine(application.LocalApplicationDataPath.LocalPath, "Share", Id);
		
		// Existing files are deleted first, so afterwards the folder holds only what the next line
		// writes.
		foreach (var file in Directory.CreateDirectory(path).GetFiles())
			file.Delete();
		
		// The effect's name is used unchanged as the file name.
		Library.Entry.Serialise(effect, new Uri(Path.Combine(path, $"{effect.Name}.colori-effect")), Library.ControlValueSerialization.AsInitialValue, null);
	}

	public static async Task<Premiere?> Find()
	{
		if (OperatingSystem.IsWindows())
		{
			// The registry read runs on a thread-pool thread so the awaiting caller is not
			// blocked; the key is disposed when the lambda returns.
			var isInstalled = await Task.Run(() =>
			{
				using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Adobe\Premiere Pro");

				return key != null && key.GetSubKeyNames().Length > 0;
			});
			
			if (isInstalled)
				return new Premiere();
		}
		else if (OperatingSystem.IsMacOS())
		{
				try
				{
					var startInfo = new ProcessStartInfo
					{
						FileName = "mdfind",
						Arguments = "\"kMDItemCFBundleIdentifier == 'com.adobe.PremierePro.*'\"",
						RedirectStandardOutput = true,
						UseShellExecute = false, 
						CreateNoWindow = true
					};

					using var process = Process.Start(startInfo)!;
					// Reading standard output to the end before waiting for exit keeps the child
					// process from stalling on a full output pipe.
					var output = await process.StandardOutput.ReadToEndAsync();
					await process.WaitForExitAsync();

					// Any non-blank output, meaning at least one match, counts as installed; the
					// exit code is not checked.
					if (!string.IsNullOrWhiteSpace(output))
						return new Premiere();
				}
				catch
				{} // Fail silently
		}

		return null;
	}
}
