/*
 * Sets up process-wide services for the Avalonia application. The constructor opens a timestamped
 * trace log and loads the saved session. It builds an MSAL public client with a disk token cache
 * for the authenticator and starts external-host enumeration in the background. Avalonia then
 * calls Initialize, which loads XAML and applies the session theme. It next calls
 * OnFrameworkInitializationCompleted, which registers fonts and a cursor, creates the main
 * ProjectWindow, wires file opening for Windows arguments or macOS activation, and starts
 * restoring the user. The window's render-context events drive creation and disposal of the OpenCL
 * compute context. OnExit saves the session and releases cursors, the shared HttpClient and the
 * log.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Octopus.Colori.Audio;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Share;
using Octopus.Colori.GPU.Compute;
using Octopus.Colori.GPU.OpenCL.Compute;
using Octopus.Colori.GPU.Render;
using static Octopus.Colori.Media.Native;
using Octopus.Colori.UI.Styles;
using Octopus.Colori.UI.Theme;
using Octopus.Colori.UI.Windows;
using IProjectWindow = Octopus.Colori.UI.Windows.IProjectWindow;

namespace Octopus.Colori.UI;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;



using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Authentication;
using DotNext.Collections.Generic;
using GPU.OpenCL;
using License.macOS;
using Microsoft.Identity.Client;
using Server.Api;
using Colori.Core;
using static Server.Api.Extensions;

public class App : Application, Core.IApplication
{
    /// <summary>
    /// Backing field for Theme. The constructor sets it directly and Initialize sets it through the
    /// property, so ThemeChanged first fires from Initialize.
    /// </summary>
    private ITheme theme;
    /// <summary>
    /// Filled on the first successful read of the embedded hosts.json. A failed read leaves it
    /// null, so the next access retries and throws again.
    /// </summary>
    private Hosts hosts;
    private HttpClient cachedHttpClient;
    /// <summary>
    /// Only a successful response is stored, so failed requests are retried on the next call.
    /// </summary>
    private InformationResponse cachedServiceInformation;
    
    /// <summary>
    /// Throws when Avalonia's current application is not an App, for example while
    /// Application.Current is still null.
    /// </summary>
    public static App Instance =>
        Current is App instance
            ? instance
            : throw new InvalidOperationException("Application instance is not initialized.");

    public IAuthenticator Authenticator { get; }
    public IAppSession Session { get; }
    public Core.IClipboard Clipboard { get; set; }
    public ILicense License { get; private set; }

    public event System.EventHandler<ITheme> ThemeChanged;
    /// <summary>
    /// ThemeChanged is raised only when the reference changes, so assigning the same instance again
    /// notifies no one.
    /// </summary>
    public ITheme Theme 
    {
        get { return theme; }
        set
        {
            if (theme != value)
            {
                theme = value;
                this.ThemeChanged?.Invoke(this, theme);
            }
        }
    }

    public string ProductId => "com.octopus.colori";

    /// <summary>
    /// The null-forgiving operator means a missing AssemblyProductAttribute throws
    /// NullReferenceException instead of yielding null.
    /// </summary>
    public string ProductName => Assembly.GetEntryAssembly()
                                      .GetCustomAttributes(typeof(AssemblyProductAttribute))
                                      .OfType<AssemblyProductAttribute>()
                                      .FirstOrDefault()!.Product;
    
    public string ProductVersion
    {
        get
        {
            Version version = Assembly.GetEntryAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
    
    /// <summary>
    /// Keeps ProductVersion and appends everything from the first dash of Colori.Core's
    /// informational version. With "9.9.9-rc.2" and ProductVersion "2.4.1", the result is
    /// "2.4.1-rc.2". With no dash, no assembly or no attribute, the result is plain ProductVersion.
    /// </summary>
    public string ProductBuildVersion => 
        AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "Colori.Core")?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion is not string buildVersion ? ProductVersion
            : buildVersion.IndexOf("-") is int buildIndex && buildIndex >= 0 ? ProductVersion + buildVersion[buildIndex..]
                : ProductVersion;

    public string ProductCopyright =>
        Assembly.GetEntryAssembly()?.GetCustomAttributes(typeof(AssemblyCopyrightAttribute)).OfType<AssemblyCopyrightAttribute>().FirstOrDefault()?.Copyright ?? "";
    
    public Core.Hosts Hosts
    {
        get
        {
            // Reads from the Colori.Core assembly, so hosts.json is found only when that assembly
            // is loaded. Otherwise the stream is null and deserialisation throws.
            if (hosts == null)
            {
                try
                {
                    using Stream hostsStream = AppDomain.CurrentDomain.GetAssemblies()
                        .SingleOrDefault(assembly => assembly.GetName().Name == "Colori.Core")?
                        .GetManifestResourceStream("Octopus.Colori.Core.Resources.hosts.json");
                    hosts = JsonSerializer.Deserialize<Core.Hosts>(hostsStream);
                }
                catch (Exception exception)
                {
                    // The exception is logged and rethrown. The constructor reads Hosts for its
                    // sign-in settings, so this failure stops the app from being built.
                    System.Diagnostics.Trace.WriteLine($"Failed to read hosts config from resources: {exception}");
                    throw;
                }
            }
            
            return hosts;
        }
    }

    /// <summary>
    /// SpecialFolderOption.Create makes the base folder exist. The vendor and product subfolders
    /// hold the log folder, Session.json and the token cache.
    /// </summary>
    public Uri LocalApplicationDataPath => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ZALNEFEN",
        "OCTOPUS Colori"));

    /// <summary>
    /// Each access builds a new name from the current local time,
    /// day-month-year_hour-minute-second, so reading it twice across a second boundary gives two
    /// different files.
    /// </summary>
    public Uri LogPath => new(Path.Combine(
        LocalApplicationDataPath.LocalPath,
        "Logs",
        $"Colori_{DateTime.Now:dd-MM-yyyy_HH-mm-ss}.log"));

    public Uri SessionJsonPath => new(Path.Combine(
        LocalApplicationDataPath.LocalPath,
        "Session.json"));
    
    public string LatestVersionUrl => this.Hosts.LatestVersionUrl;

    public GPU.Compute.IContext ComputeContext { get; private set; }

    public event System.EventHandler<GPU.Compute.IContext> ComputeContextCreated;
    public event System.EventHandler<GPU.Compute.IContext> ComputeContextDestroyed;

    public GPU.Render.IContext RenderContext { get; private set; }
    public IReadOnlyCollection<IExternalHost> ExternalHosts { get; private set; }

    private TextWriterTraceListener TextTraceListener { get; }
    private IDictionary<StandardCursorType, Cursor> StandardCursors { get; }
    
    /// <summary>
    /// Created on first use with a 10-second timeout and shared by update checks and
    /// service-information requests.
    /// </summary>
    private HttpClient CachedHttpClient => cachedHttpClient ?? (cachedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) });

    public App()
    {
        // The Logs folder must exist before TextWriterTraceListener opens its file.
        Directory.CreateDirectory(Path.GetDirectoryName(LogPath.LocalPath));
        TextTraceListener = new TextWriterTraceListener(LogPath.LocalPath);
        Trace.Listeners.Add(TextTraceListener);
        // AutoFlush writes each trace line straight to disk, so the log survives an abrupt exit.
        Trace.AutoFlush = true;

        // Log unhandled exceptions when not running from within an attached debugger (e.g. VS Code/other IDE)
        if (!System.Diagnostics.Debugger.IsAttached)
        {
            AppDomain.CurrentDomain.UnhandledException += LogUnhandledException;
        }

        // Must be loaded here because Initialize later reads Session.Theme.
        this.Session = AppSession.Deserialise(this.SessionJsonPath);

        // Client id, authority and API scope come from hosts.json. The loopback redirect lets
        // interactive sign-in return to a local listener.
        IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder
            .Create(this.Hosts.AuthClientId)
            .WithAuthority(this.Hosts.AuthAuthority)
            .WithRedirectUri("http://localhost")
            .Build();

        TokenCacheHelper.Register(publicClientApplication, this.LocalApplicationDataPath.LocalPath);
        this.Authenticator = new Octopus.Colori.Authentication.Client(
            publicClientApplication,
            new[] {this.Hosts.AuthApiScope});

        this.StandardCursors = new Dictionary<StandardCursorType, Cursor>();

        // Assigned to the field directly so no ThemeChanged is raised during construction.
        this.theme = null;
        this.License = new License(this);
        ApiInitialisation.WaitAsync(CancellationToken.None);
        // Stays empty until the enumeration task, which is not awaited, replaces it.
        this.ExternalHosts = [];
        this.EnumerateExternalHosts();
    }
    
    /// <summary>
    /// Only Exception objects are logged, and only their message.
    /// </summary>
    private void LogUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            Trace.WriteLine($"Unhandled exception: {ex.Message}");
            Trace.Flush();
        }
    }
    
    /// <summary>
    /// Does nothing unless the desktop main window is a ProjectWindow. Otherwise it forwards
    /// "about" to that window's help command.
    /// </summary>
    public void OnClickAbout(object sender, EventArgs args)
    {
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
            lifetime.MainWindow is ProjectWindow window)
        {
            window.HelpCommand.Execute("about");
        }
    }

    /// <summary>
    /// Downloads the latest-version text and compares it with ProductVersion as System.Version, so
    /// "2.10.0" beats "2.9.1" component by component. With interactive false, the user sees only a
    /// real update offer; "up to date" and failure popups are suppressed and failures are only
    /// traced.
    /// </summary>
    public async Task CheckForUpdates(IProjectWindow window, bool interactive = true)
    {
        try
        {
            using HttpResponseMessage response = await CachedHttpClient.GetAsync(this.LatestVersionUrl);
            response.EnsureSuccessStatusCode();
            // A parse failure or a blank version or download URL is treated like a network error
            // and handled by the catch below.
            if (LatestVersion.TryParse(await response.Content.ReadAsStringAsync()) is not LatestVersion latestVersion ||
                string.IsNullOrWhiteSpace(latestVersion.Version) ||
                string.IsNullOrWhiteSpace(latestVersion.DownloadUrl))
            {
                throw new Exception("Failed to retrieve latest version information.");
            }
            // new Version throws FormatException on a malformed string, and that also ends in the
            // catch below.
            if (new Version(latestVersion.Version) > new Version(this.ProductVersion))
            {
                string message = $"A new version of {ProductName} is available.\nProceed to download?";
                if (!string.IsNullOrWhiteSpace(latestVersion.ReleaseNotes))
                {
                    message += $"\n\n{latestVersion.ReleaseNotes}";
                }
                // The browser opens only when the user picks Download.
                if (await window.ShowYesNoPopup("Download",
                                                "No",
                                                message,
                                                $"Update Available: {latestVersion.Version}",
                                                false))
                {
                    await window.OpenBrowserAsync(new Uri(latestVersion.DownloadUrl));
                }
            }
            else if (interactive)
            {
                window.ShowPopup($"You have the latest version: {ProductVersion}", "Check for Updates");
            }
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine($"Failed to check for updates: {exception}");
            if (interactive)
            {
                window.ShowPopup($"Please check manually at: www.vendor.example/colori", "Check for Updates failed");
            }
        }
    }

    /// <summary>
    /// async void cannot be awaited by its caller, so every exception is caught and traced here
    /// instead of escaping.
    /// </summary>
    public async void OnClickCheckForUpdates(object sender, EventArgs args)
    {
        try
        {
            if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime &&
                lifetime.MainWindow is IProjectWindow window)
            {
                await this.CheckForUpdates(window);
            }
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine($"Failed to check for updates: {exception.Message}");
        }
    }
    
    /// <summary>
    /// Returns the cached response or fetches it once. On failure it traces the error and returns
    /// null, or the earlier cached value if one exists.
    /// </summary>
    public async Task<InformationResponse> GetServiceInformation()
    {
        try
        {
            if (this.cachedServiceInformation == null)
            {
                // Uri resolution follows RFC 3986, so a Server base whose path lacks a trailing
                // slash loses its last segment.
                Uri uri = new Uri(new Uri(this.Hosts.Server), Endpoints.Information.Path());
                this.cachedServiceInformation = await CachedHttpClient.GetFromJsonAsync<InformationResponse>(uri);
            }
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine($"Failed to get service information: {exception.Message}");
        }

        return this.cachedServiceInformation;
    }

    public override void Initialize()
    {
        // XAML resources and styles load before the theme is built from the session with the
        // platform settings. The property setter raises ThemeChanged because the field is still
        // null.
        AvaloniaXamlLoader.Load(this);
        this.Theme = this.Session.Theme.Instance(this.PlatformSettings);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Fonts, the cursor, the main window and file opening are set up only for the classic
        // desktop lifetime. The styles below are applied in every case.
        if (this.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Each family is created from an avares URI in this assembly, and the part after #
            // names the family inside the font folder.
            this.AddResource<FontFamily>("Material Symbols Rounded", "Assets/Fonts#Material Symbols Rounded");
            this.AddResource<FontFamily>("Material Symbols Rounded Filled", "Assets/Fonts#Material Symbols Rounded Filled");
            this.AddResource<FontFamily>("Open Sans Regular", "Assets/Fonts#Open Sans Regular");
            this.AddResource<FontFamily>("Poppins Bold", "Assets/Fonts#Poppins Bold");

            // The hot spot (4, 27) is the pixel of the dropper image that acts as the click point.
            this.AddCursorResource(
                key     : "Dropper",
                path    : "Assets/Cursors/Dropper.png",
                hotSpot : new PixelPoint(4, 27));

            ProjectWindow mainWindow = new ProjectWindow();
            // These handlers own the compute context, creating it from the window's render context
            // and disposing it when that goes away.
            mainWindow.RenderContextCreated += this.OnRenderContextCreated;
            mainWindow.RenderContextDestroyed += this.OnRenderContextDestroyed;

            lifetime.MainWindow = mainWindow;
            // OnExit saves the session and releases resources when the desktop lifetime ends.
            lifetime.Exit += this.OnExit;

            /* Win32: Open passed in file, if any */
            if (OperatingSystem.IsWindows() &&
                lifetime.Args?.FirstOrDefault() is string argumentString)
            {
                // Only the first argument is used. GetFullPath resolves a relative path against
                // the current working directory.
                mainWindow.TryOpen(new Uri(Path.GetFullPath(argumentString)));
            }

            /* macOS: Open passed in file, if any */
            else if (OperatingSystem.IsMacOS() &&
                     this.TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatableLifetime)
            {
                // On macOS, files arrive through activation events, possibly after startup, and
                // only the first file of each event is opened.
                activatableLifetime.Activated += (_, e) =>
                {
                    if (e is FileActivatedEventArgs fileActivatedEventArgs &&
                        e.Kind == ActivationKind.File &&
                        fileActivatedEventArgs.Files.Count > 0)
                    {
                        mainWindow.TryOpen(fileActivatedEventArgs.Files[0].Path);
                    }
                };
            }
        }
        
        UI.Styles.Button.Apply(this);
        UI.Styles.ContextMenu.Apply(this);
        Scrollbar.Apply(this);
        UI.Styles.FlyoutPresenter.Apply(this);

        base.OnFrameworkInitializationCompleted();
        
        // The task is discarded, so user restoration runs in the background and Session.User is
        // set when it completes.
        _ = this.RestoreUserAsync();
    }
   
    /// <summary>
    /// Caches one native cursor per type, and OnExit disposes them all.
    /// </summary>
    public Cursor GetCursor(StandardCursorType type)
    {
        if (!this.StandardCursors.TryGetValue(type, out var cursor))
        {
            cursor = NativeCursor.Get(type);
            this.StandardCursors[type] = cursor;
        }

        return cursor;
    }

    private async Task EnumerateExternalHosts()
    {
        this.ExternalHosts = await Core.Share.Share.EnumerateExternalHosts();
    }

    private async Task RestoreUserAsync()
    {
        this.Session.User = await User.Restore(this, this.Authenticator);
    }

    /// <summary>
    /// CreateContext may return null. Then ComputeContext stays null and no ComputeContextCreated
    /// is raised, while RenderContext is still recorded.
    /// </summary>
    private void OnRenderContextCreated(object sender, GPU.Render.IContext e)
    {
        this.ComputeContext = GPU.OpenCL.Compute.Context.CreateContext(e);
        this.RenderContext = e;

        if (this.ComputeContext != null)
        {
            this.ComputeContextCreated?.Invoke(this, this.ComputeContext);
        }
    }

    private void OnRenderContextDestroyed(object sender, GPU.Render.IContext e)
    {
        // Subscribers are notified before disposal so they can release work tied to the context
        // while it is still valid.
        if (this.ComputeContext != null)
        {
            this.ComputeContextDestroyed?.Invoke(this, this.ComputeContext);
            this.ComputeContext.Dispose();
            this.ComputeContext = null;
        }

        this.RenderContext = null;
    }

    /// <summary>
    /// Returns false for a blank or nonexistent path or an unsupported platform. Otherwise it
    /// launches the platform file manager and returns true; exceptions from Process.Start reach the
    /// caller.
    /// </summary>
    public static bool ShowInFileNavigator(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        path = System.IO.Path.GetFullPath(path);

        bool isFile = File.Exists(path);
        bool isDirectory = Directory.Exists(path);

        if (!isFile && !isDirectory)
            return false; // invalid path

        string fileName;
        string args;

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            fileName = "explorer.exe";
            // /select opens Explorer with the file highlighted, while a directory is simply
            // opened.
            args = isFile
                ? $"/select,\"{path}\""
                : $"\"{path}\"";
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            fileName = "open";
            // A null args marks the macOS branch, whose arguments are added to ArgumentList below.
            args = null;
        }
        else if (OperatingSystem.IsLinux())
        {
            // xdg-open shows a folder in the desktop's file manager; for a file, its folder.
            fileName = "xdg-open";
            args = $"\"{(isFile ? System.IO.Path.GetDirectoryName(path) : path)}\"";
        }
        else
        {
            // Other platforms report false without launching anything.
            return false;
        }

        var info = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // ArgumentList passes -R and the path as separate arguments without quoting. For a file,
        // open -R reveals it in Finder; a directory is opened.
        if (args == null)
        {
            if (isFile)
                info.ArgumentList.Add("-R");
            info.ArgumentList.Add(path);
        }

        Process.Start(info);
        return true;
    }
    
    /// <summary>
    /// The trace listener is removed last so the earlier cleanup steps can still write to the log.
    /// </summary>
    private void OnExit(object sender, ControlledApplicationLifetimeExitEventArgs e)
    {
        this.RemoveCursorResource("Dropper");

        this.StandardCursors.ForEach(c => c.Value.Dispose());
        this.StandardCursors.Clear();

        this.cachedHttpClient?.Dispose();
        this.cachedHttpClient = null;

        // FirstRun is cleared before saving, so the next launch loads it as false.
        this.Session.FirstRun = false;
        this.Session.Serialise();

        Trace.Flush();
        Trace.Listeners.Remove(this.TextTraceListener);
        this.TextTraceListener.Dispose();
    }

    private void RemoveCursorResource(string key)
    {
        // Disposes and removes the entry only when it exists and is a Cursor.
        if (this.Resources.TryGetResource(key, null, out object value) && value is Cursor Cursor)
        {
            Cursor.Dispose();
            this.Resources.Remove(key);
        }
    }

    /// <summary>
    /// Loads the image from an avares URI in the given assembly, or this one by default. The stream
    /// and bitmap are disposed once the Cursor is built.
    /// </summary>
    private void AddCursorResource(string key, string path, in PixelPoint hotSpot, Assembly assembly = null)
    {
        if (assembly == null)
            assembly = Assembly.GetExecutingAssembly();

        using Stream bitmapStream = AssetLoader.Open(
            new Uri($"avares://{assembly.GetName().Name}/{path}"));
        using Bitmap bitmap = new Bitmap(bitmapStream);
        this.Resources[key] = new Cursor(bitmap, hotSpot);
    }

    private void AddResource<T>(string key, string path, Assembly assembly = null)
    {
        if (assembly == null)
            assembly = Assembly.GetExecutingAssembly();

        // T needs a public constructor taking one string. FontFamily qualifies; a type without one
        // makes Activator throw MissingMethodException.
        T value = (T)Activator.CreateInstance(typeof(T), $"avares://{assembly.GetName().Name}/{path}");

        this.Resources[key] = value;
    }
}
