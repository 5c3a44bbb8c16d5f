/*
 * Shows the signed-in user's credit balance as a bolt icon and a number, plus an upgrade link for
 * a free-plan user with two credits or fewer. The constructor builds the row and subscribes to
 * session, user and theme events. OnUserChanged moves the credits subscription to the new user.
 * Both event handlers post their updates to the UI thread, where Style rewrites and recolours the
 * count.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Server.Api;
using Octopus.Colori.UI.Commands;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Panels.Effects;

public class Credits : Border {

	private StackPanel Content { get; }
	private TextBlock Count { get; }
	private FontIcon Icon { get; }
	private Hyperlink Upgrade { get; }
	private IUser? User { get; set; }

	public Credits(IAppSession appSession) {
		User = appSession.User;
		CornerRadius = new CornerRadius(6);
		Background = Brushes.Transparent;
		HorizontalAlignment = HorizontalAlignment.Left;
		VerticalAlignment = VerticalAlignment.Bottom;
		// The row shows only when the user is the concrete User type, so a null user or any other
		// IUser hides it.
		Content = new StackPanel() {
			Orientation = Orientation.Horizontal,
			VerticalAlignment = VerticalAlignment.Bottom,
			HorizontalAlignment = HorizontalAlignment.Left,
			IsVisible = User is User
		};
		Icon = new FontIcon(FontIconGlyph.Bolt, true) {
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, 0, -1.5),
		};
		Content.Children.Add(Icon);
		Count = new TextBlock() {
			Margin = new Thickness(-1.5, 0, 0, -0.5),
			Text = User != null ? User.Credits.ToString() : "0",
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Bottom,
			FontWeight = FontWeight.SemiBold
		};
		Content.Children.Add(Count);
		Upgrade = new Hyperlink("Upgrade plan", null) {
			Padding = new Thickness(5.5, 0, 0, 0),
			FontSize = 10,
			VerticalAlignment = VerticalAlignment.Bottom,
			AlwaysUnderline = true,
			IsVisible = User != null && User.Subscription == Subscription.Free && User.Credits <= 2,
			OnClick = Hyperlink => {
				if (TopLevel.GetTopLevel(this) is ProjectWindow window) {
					var upgradeCommand = new UpgradeAccount(window);
					upgradeCommand.Execute(User!);
				}
			}
		};
		Content.Children.Add(Upgrade);
		Child = Content;

		// OnUserChanged removes this subscription before it takes a new user, so the handler is
		// attached to at most one user at a time.
		if (User != null) {
			User.CreditsChanged += OnUserCreditsChanged;
		}
		appSession.UserChanged += OnUserChanged;
		Style(User != null ? User.Credits : 0);

		App.Instance.ThemeChanged += (s, e) => Style(User != null ? User.Credits : 0);
		ToolTip.SetTip(Content, ToolTipText);

		// In marketing mode the widget stays invisible until the pointer is over it.
		if (appSession.MarketingMode) {
			Opacity = 0.0;
			PointerEntered += (s, e) => Opacity = 1.0;
			PointerExited += (s, e) => Opacity = 0.0;
		}
	}

	private void OnUserChanged(object? sender, IUser? e) {
		// Detaching from the previous user first stops that user's credit changes from updating
		// this widget.
		if (User != null) {
			User.CreditsChanged -= OnUserCreditsChanged;
		}
		User = e;
		if (User != null) {
			User.CreditsChanged += OnUserCreditsChanged;
		}
		Dispatcher.UIThread.Post(() => {
			Content.IsVisible = User is User;
			Style(User != null ? User.Credits : 0);
			Upgrade.IsVisible = User != null && User.Subscription == Subscription.Free && User.Credits <= 2;
			ToolTip.SetTip(Content, ToolTipText);
		});
	}

	private string? ToolTipText => User is User user
		? "Credits will replenish on " + user.CreditsReplenishAt.ToString("MMMM dd HH:mm 'UTC'")
		+ (user.Subscription == Subscription.Free && user.Credits <= 2
			? "\nUpgrade your plan to continue without interruption"
			: "")
		: null;

	/// <summary>
	/// The new count comes from the event argument, while the upgrade link rechecks User.Credits
	/// when the posted action runs.
	/// </summary>
	private void OnUserCreditsChanged(object? sender, uint e) {
		Dispatcher.UIThread.Post(() => {
			Style(e);
			Upgrade.IsVisible = User != null && User.Subscription == Subscription.Free && User.Credits <= 2;
		});
	}

	private void Style(uint credits) {
		Count.Text = credits.ToString();
		// For example, 0 credits uses the zero-credit theme colour, 1 uses the warning colour, and
		// 2 or more use the strong text colour. The theme handler reruns this method so the
		// colours follow theme switches.
		switch (credits) {
			case 0:
				Count.Foreground = App.Instance.Theme.ZeroCreditsText.ToAvaloniaBrush();
				Icon.Foreground = App.Instance.Theme.ZeroCreditsText.ToAvaloniaBrush();
				break;
			case 1:
				Count.Foreground = App.Instance.Theme.DefaultWarningTextColor.ToAvaloniaBrush();
				Icon.Foreground = App.Instance.Theme.DefaultWarningTextColor.ToAvaloniaBrush();
				break;
			default:
				Count.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
				Icon.Foreground = App.Instance.Theme.StrongTextColor.ToAvaloniaBrush();
				break;
		}
	}

}
