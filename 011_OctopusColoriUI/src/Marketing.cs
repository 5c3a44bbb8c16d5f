/*
 * Fixes the window's size and adds a title-bar strip with a notice link and a Record/Stop button
 * pair that films the window to a video file. Record hides itself, shows Stop and, when the window
 * has a native id, starts the screencapture command-line tool on that window. Stop sends that
 * process an interrupt, waits for it, and swaps the buttons back. The process handle captured by
 * both click handlers is the only state they share.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using OpenTK.Mathematics;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Octopus.Colori.UI;

/// <summary>
/// An unsupported testing utility to provide a recording button.
/// </summary>
/// <remarks>
/// It's located in the window title as a right aligned stack panel.
/// </remarks>
public static class Marketing
{
    /// <summary>
    /// Call this once per window: each call adds another button strip to the title bar and another
    /// pair of handlers.
    /// </summary>
    public static void ApplyMarketingMode(this ProjectWindow window)
    {
        window.Width = 1215;
        window.Height = 671;
        window.CanResize = false;

        // Main button stack
        var buttonStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = OperatingSystem.IsWindows() ? new Thickness(3, 3, 140, 3) : new Thickness(3),
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        buttonStack.Children.Add(new Hyperlink("Marketing Mode")
        {
            FontSize = 10,
            VerticalAlignment = VerticalAlignment.Center,
            OnClick = _ =>
            {
                window.ShowPopup(
                    $"To disable, set 'MarketingMode' to false here:\n{App.Instance.SessionJsonPath.LocalPath}",
                    "Marketing Mode",
                    480);
            }
        });

        Button startCaptureButton = new Button
        {
            MinWidth = 54,
            FontSize = 10,
            Content = "Record",
            CornerRadius = new CornerRadius(7),
            Foreground = new Color4(255, 255, 255, 255).ToAvaloniaBrush(),
            Background = new Color4(192, 64, 64, 255).ToAvaloniaBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // The two buttons share one spot and only one is visible at a time: Record first, with
        // Stop hidden until recording begins.
        Button stopCaptureButton = new Button
        {
            MinWidth = 54,
            IsVisible = false,
            FontSize = 10,
            Content = "Stop",
            CornerRadius = new CornerRadius(7),
            Foreground = new Color4(255, 255, 255, 255).ToAvaloniaBrush(),
            Background = new Color4(192, 64, 64, 255).ToAvaloniaBrush(),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };

        // Do an animation with the stop capture button to make sure it's easy to see that it's a recording...
        var blink = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(650),
            IterationCount = IterationCount.Infinite,
            PlaybackDirection = PlaybackDirection.Alternate,
            FillMode = FillMode.Forward,
            Easing = new SineEaseInOut(),
            Children =
            {
                new KeyFrame
                {
                    // Alternate playback runs from cue 0 to cue 1 and back, so the red fades to
                    // half alpha (255 to 128) over 650 ms and returns over the next 650 ms.
                    Cue = new Cue(0),
                    Setters = { new Setter(TemplatedControl.BackgroundProperty, new Color4(192, 64, 64, 255).ToAvaloniaBrush()) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters = { new Setter(TemplatedControl.BackgroundProperty, new Color4(192, 64, 64, 128).ToAvaloniaBrush()) }
                }
            }
        };
        // The blink starts here and repeats without end, since its token never cancels. While Stop
        // is hidden, it has no visible effect.
        blink.RunAsync(stopCaptureButton, CancellationToken.None);

        // Holds the running capture between the two click handlers; null means nothing is
        // recording.
        Process? captureProcess = null;

        startCaptureButton.Click += (s, e) =>
        {
            // The buttons swap even when no window id is found, so Stop then only swaps them back
            // without touching any process.
            startCaptureButton.IsVisible = false;
            stopCaptureButton.IsVisible = true;

            var windowId = NativeWindow.GetWindowId(window);
            if (windowId != null)
            {
                // Target Videos folder for quick recording checking.
                var myVideos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                // The name joins local time, with dots in place of colons, and the first 8 hex
                // digits of a new GUID, so two recordings started in the same second still get
                // distinct names.
                var videoPath = Path.Combine(myVideos, $"Recording {DateTime.Now:yyyy-MM-dd HH.mm.ss} {Guid.NewGuid().ToString("N").Substring(0, 8)}.mov");

                // -v   Video capture mode
                // -l   Capture window with the specific ID
                // -o   Disable shadow
                var startInfo = new ProcessStartInfo("screencapture");
                startInfo.ArgumentList.Add("-v");
                startInfo.ArgumentList.Add("-o");
                startInfo.ArgumentList.Add($"-l{windowId.Value}");
                startInfo.ArgumentList.Add(videoPath);
                // Process.Start may return null, which leaves captureProcess null and turns Stop
                // into a plain button swap.
                captureProcess = Process.Start(startInfo);
            }
        };

        stopCaptureButton.Click += (s, e) =>
        {
            stopCaptureButton.IsVisible = false;

            /* capture the termination of the screenCaptureProcess */
            if (captureProcess != null && !captureProcess.HasExited)
            {
                // An interrupt, unlike the forced end of Process.Kill, lets the capture tool stop
                // on its own. Waiting for kill to finish makes sure the signal was sent before
                // waiting up to 10 seconds for the capture itself to exit.
                Process.Start("kill", $"-INT {captureProcess.Id}").WaitForExit();
                captureProcess.WaitForExit(10000);
                // This is cleared even if the 10-second wait runs out, so a slow capture is no
                // longer tracked after Stop.
                captureProcess = null;
            }

            startCaptureButton.IsVisible = true;
        };

        buttonStack.Children.Add(startCaptureButton);
        buttonStack.Children.Add(stopCaptureButton);

        window.TitleBar.Children.Add(buttonStack);
    }
}
