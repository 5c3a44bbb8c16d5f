using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Identity.Client;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;

namespace Octopus.Colori.Tests.Authentication;

/// <summary>
/// Starts the server and sign-in stand-ins on free ports with their own state, puts the stand-in
/// browser first on PATH, and stops them at the end.
/// </summary>
public sealed class StandIns : IDisposable
{
	public const int StartCredits = 2;
	public string Folder { get; } = Directory.CreateTempSubdirectory("colori-signin-").FullName;
	public string BrowserLog => Path.Combine(Folder, "browser.log");
	public Hosts Hosts { get; }
	private string Stubs { get; }

	public StandIns()
	{
		var root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "stubs", "start-standins.sh")))
			root = Path.GetDirectoryName(root.TrimEnd('/')) ?? throw new DirectoryNotFoundException("stubs/start-standins.sh");
		Stubs = Path.Combine(root, "stubs");
		// Stand-ins already running keep their trusted certificate if the tests reuse it.
		var running = Path.Combine(Environment.GetEnvironmentVariable("COLORI_STANDIN_DIR") ?? "/tmp/colori-standins", "tls");
		if (File.Exists(Path.Combine(running, "localhost.key")))
		{
			Directory.CreateDirectory(Path.Combine(Folder, "tls"));
			foreach (var file in new[] { "localhost.crt", "localhost.key" })
				File.Copy(Path.Combine(running, file), Path.Combine(Folder, "tls", file));
		}

		int server = FreePort(), authority = FreePort();
		Run("start-standins.sh", ("COLORI_SERVER_PORT", $"{server}"), ("COLORI_AUTHORITY_PORT", $"{authority}"), ("COLORI_START_CREDITS", $"{StartCredits}"));
		Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "Browser") + ":" + Environment.GetEnvironmentVariable("PATH"));
		Environment.SetEnvironmentVariable("COLORI_BROWSER_LOG", BrowserLog);

		// The hosts App reads, with the ports of these stand-ins.
		using var json = typeof(Hosts).Assembly.GetManifestResourceStream("Octopus.Colori.Core.Resources.hosts.json");
		Hosts = JsonSerializer.Deserialize<Hosts>(json!)!;
		Hosts.Server = new UriBuilder(Hosts.Server) { Port = server }.Uri.ToString();
		Hosts.AuthAuthority = new UriBuilder(Hosts.AuthAuthority) { Port = authority }.Uri.ToString();
	}

	/// <summary>
	/// A fresh start of the program over the local data folder of the given application, as App
	/// sets up sign-in.
	/// </summary>
	public static Client Start(IApplication application)
	{
		var publicClientApplication = PublicClientApplicationBuilder
			.Create(application.Hosts.AuthClientId)
			.WithAuthority(application.Hosts.AuthAuthority)
			.WithRedirectUri("http://localhost")
			.Build();
		TokenCacheHelper.Register(publicClientApplication, application.LocalApplicationDataPath.LocalPath);
		return new Client(publicClientApplication, [application.Hosts.AuthApiScope]);
	}

	/// <summary>
	/// Interactive sign-in of a new installation as the stand-in authority's user of that login.
	/// </summary>
	public async Task<(TestApplication, Client, IUser)> SignIn(string login)
	{
		var application = new TestApplication { Hosts = Hosts, LocalApplicationDataPath = new Uri(Directory.CreateDirectory(Path.Combine(Folder, login)).FullName + "/") };
		var client = Start(application);
		Environment.SetEnvironmentVariable("COLORI_TEST_USER", login);
		using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));
		var result = await User.Login(application, client, null, timeout.Token);
		Assert.True(result.Error == Error.OK, result.Information);
		return (application, client, result.Value);
	}

	public void Dispose()
	{
		Run("stop-standins.sh");
		Directory.Delete(Folder, true);
	}

	private void Run(string script, params (string, string)[] environment)
	{
		var start = new ProcessStartInfo("bash", [Path.Combine(Stubs, script)]) { RedirectStandardError = true };
		start.Environment["COLORI_STANDIN_DIR"] = Folder;
		foreach (var (name, value) in environment)
			start.Environment[name] = value;
		using var process = Process.Start(start)!;
		var error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		if (process.ExitCode != 0)
			throw new InvalidOperationException($"{script} failed: {error}");
	}

	private static int FreePort()
	{
		using var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		return ((IPEndPoint)listener.LocalEndpoint).Port;
	}
}
