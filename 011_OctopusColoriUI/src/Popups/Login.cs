/*
 * Builds a sign-in popup in code. The layout docks a heading, a prompt line, an optional message
 * and a dismiss link at the bottom, and a centred stack of provider buttons fills the rest. Every
 * provider button runs one shared handler. That handler closes the popup and, only when the
 * session user is anonymous, awaits the login call with the chosen account and stores the result,
 * reporting failures through the project window's popup. Passing a CancellationTokenSource lets
 * the caller cancel that login; without one the call gets CancellationToken.None.
 */
using AvaloniaDialogs.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Octopus.Colori.Core;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.Windows;
using System;
using System.Threading;

namespace Octopus.Colori.UI.Popups;

internal class Login : BaseDialog
{
    /// <summary>
    /// Holds the constructor's message; the null-forgiving operator only silences the compiler, so
    /// it is null when no message is passed.
    /// </summary>
    string Message { get; }

    public Login(IProjectWindow projectWindow, string? message = null, string? cancelCaption = null, CancellationTokenSource? cancelLogin = null)
    {
        Message = message!;
        DataContext = this;
        Width = 300;
        Height = 420;

        // LastChildFill gives the last child added, the provider button stack, whatever space the
        // docked heading, prompt, tagline and bottom link leave.
        var panel = new DockPanel { Margin = new Thickness(10), LastChildFill = true };
        Content = panel;

        var textBlock = new TextBlock
        {
            Margin = new Thickness(0, 12, 0, 0),
            FontFamily = Avalonia.Application.Current?.Resources["Poppins Bold"] as FontFamily,
            Text = "Colori",
            FontSize = 26,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = App.Instance.Theme.BrandForeground.ToAvaloniaBrush()
        };
        panel.Children.Add(textBlock);
        // Top-docked children stack in the order they are added, so the heading sits above the
        // prompt and then the tagline; reordering the Add calls reorders them.
        DockPanel.SetDock(textBlock, Dock.Top);

        var signIn = new TextBlock
        {
            FontSize = 17,
            FontFamily = App.Instance.Theme.DefaultFont,
            Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush()!,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // The inlines mix weights in one line: both captions keep the block's semibold 17pt, while
        // the connector between them is normal weight, 16pt and in the default text colour.
        signIn.Inlines?.Add(new Run("Sign in"));
        signIn.Inlines?.Add(new Run(" or ") { FontWeight = FontWeight.Normal, FontSize = 16, Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()! });
        signIn.Inlines?.Add(new Run("Sign up"));
        panel.Children.Add(signIn);
        DockPanel.SetDock(signIn, Dock.Top);

        var tagline = new TextBlock
        {
            Margin = new Thickness(8, 8, 8, 0),
            FontSize = 13,
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
            Text = message ?? "Welcome to Colori",
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        };
        panel.Children.Add(tagline);
        DockPanel.SetDock(tagline, Dock.Top);

        var skip = new TextBlock
        {
            FontSize = 13,
            FontFamily = App.Instance.Theme.DefaultFont,
            Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()!,
            Text = cancelCaption ?? "Don't sign in",
            HorizontalAlignment = HorizontalAlignment.Right,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.7,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        skip.PointerEntered += (object? sender, PointerEventArgs e) => { skip.TextDecorations = TextDecorations.Underline; };
        skip.PointerExited += (object? sender, PointerEventArgs e) => { skip.TextDecorations = null; };
        // Pressing the link only closes the dialog; no login starts and the session user is left
        // as it was.
        skip.PointerPressed += (object? sender, PointerPressedEventArgs e) => { Close(); };
        panel.Children.Add(skip);
        DockPanel.SetDock(skip, Dock.Bottom);

        var signInStackBar = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

        // The popup closes first, before the awaited login, so it is already gone while sign-in
        // runs; beyond closing, nothing happens unless the session user is Anonymous.
        Action<SocialAccount?> signInAction = async (SocialAccount? socialAccount) =>
        {
            Close();

            if (App.Instance.Session.User is Colori.Authentication.Anonymous)
            {
                // The user is cleared before the await, so the session holds no user during the
                // login call and then receives outcome.Value whether or not the login failed.
                App.Instance.Session.User = null;

                var outcome = await Colori.Authentication.User.Login(App.Instance, App.Instance.Authenticator, socialAccount, cancelLogin?.Token ?? CancellationToken.None);
                App.Instance.Session.User = outcome.Value;

                if (outcome.Error.IsError())
                {
                    // Shows the outcome's Information text when present; otherwise a generic
                    // message with the error's ToString appended straight after the full stop.
                    projectWindow.ShowPopup(String.IsNullOrEmpty(outcome.Information) ? $"There was an error signing in.{outcome.Error.ToString()}" : outcome.Information, "Sign in failed");
                }
            }
        };

        // Builds one button card: an optional logo, the caption "Continue with" plus the label,
        // and a command that calls signInAction with the given account, which stays null for the
        // email button.
        Border createSignInButton(string label, Uri? logoPath = null, SocialAccount? socialAccount = null, double iconSize = 18)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };

            if (logoPath != null)
            {
                var bitmap = new Bitmap(AssetLoader.Open(logoPath));
                var buttonImage = new Image { Source = bitmap, Width = iconSize, Height = iconSize, VerticalAlignment = VerticalAlignment.Center };
                // Each bitmap belongs to its image; on unload the source is cleared before
                // disposal so the control no longer points at a disposed bitmap.
                buttonImage.Unloaded += (object? s, Avalonia.Interactivity.RoutedEventArgs e) =>
                {
                    buttonImage.Source = null;
                    bitmap.Dispose();
                };

                RenderOptions.SetBitmapInterpolationMode(buttonImage, BitmapInterpolationMode.HighQuality);
                content.Children.Add(buttonImage);
            }

            var caption = new TextBlock
            {
                Text = "Continue with " + label,
                VerticalAlignment = VerticalAlignment.Center
            };    
            content.Children.Add(caption);
             
            // The outer Border draws a 2-pixel blurred, unoffset shadow in the strong text colour
            // around the 240-wide rounded button.
            var button = new Border 
            {
                CornerRadius = new Avalonia.CornerRadius(8),
                Child = new Button
                {
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Background = App.Instance.Theme.StrongBackground.ToAvaloniaBrush()!,
                    Padding = new Thickness(14, 12),
                    CornerRadius = new Avalonia.CornerRadius(8),
                    Width = 240,
                    Content = content,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Command = new Lambda(() => signInAction(socialAccount))
                },
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 0,
                    OffsetY = 0,
                    Blur = 2,
                    Color = App.Instance.Theme.StrongTextColor.ToAvaloniaColor()
                })
            };

            return button;
        }

        // Apple's logo is drawn at 21 instead of the default 18.
        var signInApple = createSignInButton("Apple", App.Instance.Theme.ContinueWithAppleLogo, SocialAccount.Apple, 21);
        var signInGoogle = createSignInButton("Google", App.Instance.Theme.ContinueWithGoogleLogo, SocialAccount.Google);
        var signInMicrosoft = createSignInButton("Microsoft", App.Instance.Theme.ContinueWithMicrosoftLogo, SocialAccount.Microsoft);

        // On macOS Apple is listed first; elsewhere it moves to the end, after Google and
        // Microsoft.
        signInStackBar.Children.AddRange(
        OperatingSystem.IsMacOS()
        ? [signInApple, signInGoogle, signInMicrosoft]
        : [signInGoogle, signInMicrosoft, signInApple]

        );
        signInStackBar.Children.Add(new TextBlock { Text = "or", Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Center, Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(), FontSize = 11, FontWeight = FontWeight.SemiBold });
        // The email option has no logo and passes no social account.
        signInStackBar.Children.Add(createSignInButton("Email"));

        panel.Children.Add(signInStackBar);
    }
}
