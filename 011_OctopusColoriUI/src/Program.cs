namespace Octopus.Colori.UI;

using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Win32;

internal class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp()
        .StartWithClassicDesktopLifetime(args);

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        var app = AppBuilder.Configure<App>();

        // The Windows options are applied on every platform; they only affect the Win32 backend.
        app = app.With(WindowsPlatformOptions());

        return app
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }

    static Win32PlatformOptions WindowsPlatformOptions()
	{
        // Only WGL (OpenGL) rendering is listed, so the Win32 backend does not pick another
        // rendering mode.
        return new()
        {
            RenderingMode = new List<Win32RenderingMode>() { Win32RenderingMode.Wgl },
        };
    }
}
