/*
 * Switches the tool's single child between three views that follow the session's current user: a
 * spinner while the user is null, a sign-in button for an Anonymous user, and a round profile
 * picture for anyone else. The constructor builds all three views once, subscribes to the
 * session's UserChanged event and then applies the current user at once, so the tool is correct
 * before any event fires. Each press on the profile builds a new context menu from the session's
 * user at that moment. While busy, a cancel link slides in after two seconds. Each change also
 * tells the toolbar whether to draw itself rounded.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Server.Api;
using Octopus.Colori.UI;
using Octopus.Colori.UI.Commands;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Octopus.Colori.UI.Tools;

// The toolbar control that shows the sign-in button, the sign-in progress or the signed-in user's profile.

public class User : Tool
{
    readonly TextIconButton Login;
    readonly StackPanel Busy;
    /// <summary>
    /// Added to Busy only after OnBusy's delay and removed again at the start of the next busy
    /// period; its width and opacity start at zero.
    /// </summary>
    readonly Viewbox CancelSignIn;
    readonly Border Profile;
    readonly IAppSession Session;
    readonly MonitorToolbar Toolbar;
    readonly ProjectWindow ProjectWindow;

    public User(ProjectWindow projectwindow, IAppSession session, MonitorToolbar toolbar) : 
        base("User")
    {
        Session = session;
        Toolbar = toolbar;
        ProjectWindow = projectwindow;

        // Create the busy indicator.
        Busy = new StackPanel()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Orientation = Orientation.Horizontal,
            Spacing = 2.5,

            Children =
                {
                    new BusyAnimation(FontIconGlyph.Spinner, BusyAnimationStyle.Spin, true)
                    {
                        Padding = new Thickness(2.5, 0, 2.5, 0),
                        FontSize = 24,
                        FontWeight = FontWeight.DemiBold,
                        Opacity = 0.75
                    }
                }
        };

        // Width and opacity start at zero so the two transitions below animate the panel in when
        // OnBusy later sets the measured width and an opacity of 1.
        CancelSignIn = new()
        {
            Width = 0,
            Opacity = 0,

            Child = new StackPanel()
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 1,
                Margin = new Thickness(0, 0, 4, 0),

                Children =
                    {
                        new TextBlock()
                        {
                            Text = "Signing in...",
                            FontSize = 9,
                            Margin = new Thickness(0),
                            Padding = new Thickness(0)
                        },

                        new Hyperlink("Cancel", _ => projectwindow.CancelLogin?.Cancel())
                        {
                            FontSize = 9.5,
                            Padding = new Thickness(0),
                            Margin = new Thickness(0, 0, 0, -1)
                        }
                    }
            },

            Transitions = new Transitions()
            {
                new DoubleTransition() { Property = Viewbox.WidthProperty, Duration = App.Instance.Theme.DefaultTransitionDuration, Easing = App.Instance.Theme.DefaultTransitionEasing },
                new DoubleTransition() { Property = Viewbox.OpacityProperty, Duration = App.Instance.Theme.DefaultTransitionDuration, Easing = App.Instance.Theme.DefaultTransitionEasing }
            }
        };

        // First the login button.
        Login = new TextIconButton(FontIconGlyph.Login, "Sign in", false, Orientation.Horizontal)
        {
            IconSize = 20,
            Padding = new Thickness(2, 0, 4, 0),
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(5),
        };

        Login.Text.Margin = new Thickness(0, 0, 0, -2);
        Login.TextSize = 11;

        Login.PointerEntered += (s, e) =>
        {
            // The hover colour is put back to Transparent on exit, not to any earlier background.
            Login.Background = App.Instance.Theme.DropDownHoverBackground.ToAvaloniaBrush();
        };

        Login.PointerExited += (s, e) =>
        {
            Login.Background = Brushes.Transparent;
        };

        // The popup only starts sign-in; the outcome comes back through the session's UserChanged
        // event and OnUserChanged.
        Login.Click += (_, _) => projectwindow.ShowLoginPopup();

        ToolTip.SetTip(Login, "Sign in to access Colori's full feature set");

        // Next the profile picture. Just a simple border at this point to hold the profile image.
        Profile = new Border
        {
            Background = Brushes.Transparent,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(16),
            Cursor = new Cursor(StandardCursorType.Hand)
        };

        // Animate the profile picture mouseovers.
        Profile.PointerPressed += OnProfilePressed;

        Profile.PointerEntered += (s, e) =>
        {
            // Dimming the child to 0.75 lets this background show through the picture or initials;
            // the null check matters because Profile has no child until OnLoggedIn runs.
            Profile.Background = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();

            if (Profile.Child is not null)
                Profile.Child.Opacity = 0.75;
        };

        Profile.PointerExited += (s, e) =>
        {
            Profile.Background = Brushes.Transparent;

            if (Profile.Child is not null)
                Profile.Child.Opacity = 1;
        };

        session.UserChanged += OnUserChanged;
        // Calling the handler directly after subscribing shows the current state at once, without
        // waiting for the next change.
        OnUserChanged(this, session.User);
    }

    /// <summary>
    /// The menu is built anew on each press, so it reflects the current user. The name header,
    /// Manage Account and Upgrade entries appear only for an Authentication.User whose profile has
    /// both a name and an email. The community and log out entries are always added but disabled
    /// otherwise.
    /// </summary>
    private void OnProfilePressed(object? sender, PointerPressedEventArgs e)
    {
        // Pop up our profile menu.
        ContextMenu menu = new();

        // The fully qualified name is needed because this class is also called User.
        if (this.Session.User is Octopus.Colori.Authentication.User user)
        {
            if (user.Profile?.Name is not null && user.Profile.Email is not null)
            {
                StackPanel panel = new()
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(-25, 0, 0, 0)
                };

                panel.Children.Add(new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 8,

                    Children =
                        {
                            new TextBlock()
                            {
                                Text = user.Profile.Name == user.Profile.Email ? user.Profile.Email : user.Profile.Name,
                                FontSize = user.Profile.Name == user.Profile.Email ? 12 : 16,
                                Opacity = 0.5
                            },

                            new Border()
                            {
                                VerticalAlignment = VerticalAlignment.Center,
                                Padding = new Thickness(5, 2, 4, 2.5),
                                Background = new SolidColorBrush(Color.FromArgb(255, 128, 128, 128), 1),
                                CornerRadius = new CornerRadius(4),

                                Child = new TextBlock()
                                {
                                    Foreground = App.Instance.Theme.StrongBackground.ToAvaloniaBrush(),
                                    FontWeight = FontWeight.DemiBold,
                                    FontSize = 9,
                                    Text = user.Subscription.Label()
                                }
                            }
                        }
                });

                if (user.Profile.Name != user.Profile.Email)
                {
                    panel.Children.Add(new TextBlock()
                    {
                        Text = user.Profile.Email,
                        Opacity = 0.5,
                        FontSize = 12
                    });
                }

                // Not hit-test visible, so the header row can't be clicked or highlighted.
                menu.Items.Add(new MenuItem() { Header = panel, IsHitTestVisible = false });

                // Now the Account Management entries.
                menu.Items.Add(new MenuItem()
                {
                    Header = "Manage Account",
                    Icon = new MenuItemIcon(FontIconGlyph.Account, true),
                    Command = new AsyncLambda(async () =>
                    {
                        var result = await user.GetManageAccountPage();
                        // An expired token shows the not-signed-in popup and logs out. Any other
                        // error, a null URI, or a launcher that returns false shows the error
                        // popup. Short-circuiting means the launcher only runs with a non-null
                        // URI.
                        if (result.Error == Octopus.Colori.Core.Error.TokenExpired)
                        {
                            // Our token expired; log out.
                            this.ProjectWindow.ShowNotSignedInPopup();
                            await user.Logout(App.Instance, App.Instance.Authenticator);
                        }
                        else if (result.Error.IsError() || result.Value is null || !await this.ProjectWindow.Launcher.LaunchUriAsync(result.Value))
                        {
                            this.ProjectWindow.ShowPopup("Unable to open the manage account page. Please try again later.", "Error");
                        }
                    })
                });

                // The Upgrade entry appears only for the Free subscription; the command gets the
                // user through CommandParameter.
                if (user.Subscription == Subscription.Free)
                {
                    menu.Items.Add(new MenuItem()
                    {
                        Header = "Upgrade plan",
                        Icon = new MenuItemIcon(FontIconGlyph.Upgrade, false),
                        Command = new UpgradeAccount(this.ProjectWindow),
                        CommandParameter = user
                    });
                }

                // This separator is only added with the signed-in block, so the header entries
                // stay apart from Explore Community.
                menu.Items.Add(new Separator());
            }
        }

        menu.Items.Add(new MenuItem()
        {
            Header = "Explore Community...",
            Icon = new MenuItemIcon(FontIconGlyph.Community, true),
            IsEnabled = this.Session.User is Octopus.Colori.Authentication.User,

            Command = new AsyncLambda(async () =>
            {
                // The user is read from App.Instance.Session when the command runs, not when the
                // menu was built, so signing out in between makes this do nothing.
                if (App.Instance.Session.User is Octopus.Colori.Authentication.User communityUser)
                {
                    var result = await communityUser.GetCommunityLibraryPage();
                    // Same error handling as Manage Account: log out on an expired token,
                    // otherwise show a popup if the page can't be fetched or launched.
                    if (result.Error == Octopus.Colori.Core.Error.TokenExpired)
                    {
                        // Our token expired; log out.
                        this.ProjectWindow.ShowNotSignedInPopup();
                        await communityUser.Logout(App.Instance, App.Instance.Authenticator);
                    }
                    else if (result.Error.IsError() || result.Value is null || !await this.ProjectWindow.Launcher.LaunchUriAsync(result.Value))
                    {
                        this.ProjectWindow.ShowPopup("Unable to open the community library. Please try again later.", "Error");
                    }
                }
            })
        });

        menu.Items.Add(new Separator());

        menu.Items.Add(new MenuItem()
        {
            Header = "Log out",
            Icon = new MenuItemIcon(FontIconGlyph.Logout, true),
            IsEnabled = this.Session.User is Octopus.Colori.Authentication.User,

            Command = new AsyncLambda(async () =>
            {
                // The session is checked again at run time; if no signed-in user remains, nothing
                // happens.
                var signedInUser = this.Session.User as Octopus.Colori.Authentication.User;
                if (signedInUser is not null)
                    await signedInUser.Logout(App.Instance, App.Instance.Authenticator);
            })
        });

        // The menu is anchored to the profile border that was pressed.
        menu.Open(Profile);
    }

    /// <summary>
    /// Runs synchronously up to the delay, so Child is already Busy when OnUserChanged sets
    /// Toolbar.Round. If Child is already Busy, nothing happens, so repeated null users don't
    /// restart the two-second timer.
    /// </summary>
    async Task OnBusy()
    {
        if (Child != Busy)
        {
            // A cancel panel left from an earlier busy period is removed, and it is reset to zero
            // so its transition plays again.
            if (Busy.Children.Contains(CancelSignIn))
                Busy.Children.Remove(CancelSignIn);

            CancelSignIn.Width = 0;
            CancelSignIn.Opacity = 0;

            Child = Busy;

            // The cancel link appears only if sign-in still hasn't finished after two seconds.
            await Task.Delay(TimeSpan.FromSeconds(2));

            // Cancelling sign in?
            if (Child == Busy)
            {
                Busy.Children.Add(CancelSignIn);

                if (CancelSignIn.Child is not null)
                {
                    // The Viewbox's own width is 0, so the child is measured with unbounded space
                    // to get its natural width. Setting Width to that value starts the width
                    // transition from 0.
                    CancelSignIn.Child.Measure(Size.Infinity);
                    CancelSignIn.Width = CancelSignIn.Child.DesiredSize.Width;
                    CancelSignIn.Opacity = 1;
                }
            }
        }
    }

    void OnLoggedIn(Octopus.Colori.Core.IUser user)
    {
        Child = Profile;
        // The tooltip is the profile name, which may be null.
        ToolTip.SetTip(Profile, user.Profile?.Name);

        // Fill the profile with a picture or the user's initials.
        if (user.Profile?.Picture is not null)
        {
            Image image = new()
            {
                Width = 32,
                Height = 32,
                Stretch = Stretch.UniformToFill,
            };

            Profile.Child = image;
            // The image is placed first, and its source loads asynchronously from the picture's
            // absolute URI, so the border may briefly be empty.
            AsyncImageLoader.ImageLoader.SetSource(image, user.Profile.Picture.AbsoluteUri);
        }
        else
        {
            // Without a picture, the initials sit on a colour from Avatar.UniqueColor, keyed by
            // the email or by "" if there is none.
            Profile.Child = new Border()
            {
                Width = 32,
                Height = 32,
                Background = Avatar.UniqueColor(user.Profile?.Email ?? "").ToAvaloniaBrush(),

                Child = new TextBlock()
                {
                    Text = user.Profile?.Initials,
                    Margin = new Thickness(0, 0, -1.25, -0.5),
                    Foreground = Brushes.White,
                    FontWeight = FontWeight.Medium,
                    FontSize = user.Profile?.Initials?.Length > 1 ? 12 : 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                }
            };
        }
    }

    void OnLoggedOut()
    {
        // Profile keeps its last child; OnLoggedIn replaces it on the next sign-in.
        Child = Login;
    }

    /// <summary>
    /// A null user means busy, an Anonymous user means signed out, and any other IUser is treated
    /// as signed in.
    /// </summary>
    void OnUserChanged(object? sender, Octopus.Colori.Core.IUser? user)
    {
        // Show a busy animation while no user is known yet.
        if (user is null)
        {
            // OnBusy is not awaited. The continuation runs only on fault and writes the exception
            // to Trace, so the failure is still observed.
            OnBusy().ContinueWith(t =>
            {
                Trace.WriteLine(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
        else if (user is Anonymous)
            OnLoggedOut();
        else
            OnLoggedIn(user);

        // The toolbar is rounded for the profile and spinner views and square for the sign-in
        // button.
        this.Toolbar.Round = Child == Profile || Child == Busy;
    }
}
