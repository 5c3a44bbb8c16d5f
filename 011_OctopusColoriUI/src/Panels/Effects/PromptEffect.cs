using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.Correction.Effects;

namespace Octopus.Colori.UI.Panels.Effects;

/// <summary>
/// Panel of a custom effect: a prompt box whose text is built into a GPU effect, a busy state with
/// progress while it builds, the built effect's controls, the user's credits and a favourite
/// toggle.
/// </summary>
public class PromptEffect : EffectBase {

	private const string DefaultWatermark = "Describe a look...";

	/// <summary>
	/// Typed one character at a time into the empty prompt box's watermark, in turn.
	/// </summary>
	private static readonly string[] ExamplePrompts = [
		"Warm golden hour glow",
		"Teal and orange blockbuster look",
		"Faded film with soft grain",
		"Moody black and white with deep shadows",
		"Dreamy pastel colours"
	];

	private Correction.PromptEffect Model { get; }
	private IImageClip TargetClip { get; }
	private IActions Actions { get; }
	private IAppSession Session { get; }
	private EffectFavorites Favorites { get; }
	private Grid Body { get; }
	private DefaultTextBox PromptBox { get; }
	private Border IconSlot { get; }
	private FontIcon PromptIcon { get; }
	private BusyAnimation Busy { get; }
	private IconButton SendButton { get; }
	private IconButton FavoriteButton { get; }
	private Progress Progress { get; }
	private CancellationTokenSource? Building { get; set; }
	private DispatcherTimer? WatermarkTimer { get; set; }

	public PromptEffect(Correction.PromptEffect effect, IImageClip targetClip, IActions actions, IAppSession session, EffectFavorites favorites) : base(effect) {
		Model = effect;
		TargetClip = targetClip;
		Actions = actions;
		Session = session;
		Favorites = favorites;

		this.CornerRadius = new CornerRadius(8);
		this.Padding = new Thickness(8);
		this.Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
		App.Instance.ThemeChanged += (s, e) => {
			this.Background = App.Instance.Theme.TextBoxBackground.ToAvaloniaBrush();
		};

		// Prompt row: icon (spinner while building), prompt box, send (stop while building).
		PromptIcon = new FontIcon(FontIconGlyph.Prompt, false) { FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
		Busy = new BusyAnimation(FontIconGlyph.Spinner, BusyAnimationStyle.Spin, true) { FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
		IconSlot = new Border { Width = 28, Child = PromptIcon, VerticalAlignment = VerticalAlignment.Center };

		PromptBox = new DefaultTextBox { VerticalAlignment = VerticalAlignment.Center };
		PromptBox.Content.FontSize = 12;
		PromptBox.Content.Text = effect.DraftPrompt;
		PromptBox.Content.Watermark = DefaultWatermark;
		PromptBox.Content.TextChanged += (s, e) => Model.DraftPrompt = PromptBox.Content.Text ?? string.Empty;
		PromptBox.Content.KeyDown += (s, e) => {
			if (e.Key == Key.Enter) {
				e.Handled = true;
				_ = Build(PromptBox.Content.Text ?? string.Empty);
			}
		};

		SendButton = new IconButton(FontIconGlyph.Send, true, 20) { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
		ToolTip.SetTip(SendButton, "Create");
		SendButton.Click += (s, e) => {
			if (Building is not null) {
				Building.Cancel();
			} else {
				_ = Build(PromptBox.Content.Text ?? string.Empty);
			}
		};

		var promptRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
		DockPanel.SetDock(IconSlot, Dock.Left);
		DockPanel.SetDock(SendButton, Dock.Right);
		promptRow.Children.Add(IconSlot);
		promptRow.Children.Add(SendButton);
		promptRow.Children.Add(PromptBox);

		Progress = new Progress { Height = 14, CornerRadius = 7, Margin = new Thickness(28, 0, 28, 6), IsVisible = false };

		// The controls share their cell with the credits (bottom left) and the favourite toggle
		// (bottom right); EffectControls insets custom effects to leave room for both.
		FavoriteButton = new IconButton(FontIconGlyph.Heart, false, 18) {
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Bottom
		};
		FavoriteButton.Click += (s, e) => {
			if (!Favorites.Remove(Model)) {
				Favorites.Add(Model);
			}
			UpdateFavorite();
		};
		Favorites.Added += (s, e) => Dispatcher.UIThread.Post(UpdateFavorite);
		Favorites.Removed += (s, e) => Dispatcher.UIThread.Post(UpdateFavorite);

		Body = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
		Grid.SetRow(promptRow, 0);
		Grid.SetRow(Progress, 1);
		Body.Children.Add(promptRow);
		Body.Children.Add(Progress);
		foreach (var corner in new Control[] { new Credits(session), FavoriteButton }) {
			Grid.SetRow(corner, 2);
			Body.Children.Add(corner);
		}
		this.Child = Body;

		ShowControls();
		UpdateFavorite();

		// Listening only while shown, so panels of tabs that are gone do not rebuild.
		AttachedToVisualTree += (s, e) => {
			Model.ControlsUpdated += OnControlsUpdated;
			TargetClip.CorrectionState.StateChanged += OnTargetCorrectionChange;
		};
		DetachedFromVisualTree += (s, e) => {
			Model.ControlsUpdated -= OnControlsUpdated;
			TargetClip.CorrectionState.StateChanged -= OnTargetCorrectionChange;
			StopPromptWatermarkAnimation();
			Building?.Cancel();
		};
	}

	/// <summary>
	/// Moves keyboard focus to the prompt box once the new tab has been laid out.
	/// </summary>
	public void Focus() {
		Dispatcher.UIThread.Post(() => PromptBox.Content.Focus(), DispatcherPriority.Background);
	}

	/// <summary>
	/// Builds the prompt into the effect through the effect builder and records the result as one
	/// undoable correction. Errors are shown to the user and returned; TaskCancelled when cancelled,
	/// Aborted when the prompt is empty or a build is already running.
	/// </summary>
	public async Task<Error> Build(string prompt) {
		prompt = prompt.Trim();
		if (prompt.Length == 0 || Building is not null) {
			return Error.Aborted;
		}

		Building = new CancellationTokenSource();
		SetBusy(true);
		// The previous prompt and its code let the builder treat an edited prompt as a remix.
		KeyValuePair<string, EffectSource>? history = Model.Source is { } source && !string.IsNullOrEmpty(Model.Prompt) ? new(Model.Prompt, source) : null;
		Result<BuildArtifact> result;
		try {
			result = await EffectBuilder.FromPrompt(prompt, Session.User, App.Instance.License, OnProgress, Building.Token, Session.MarketingMode, history);
		} catch (Exception e) {
			result = new Result<BuildArtifact>(e is OperationCanceledException ? Error.TaskCancelled : Error.UnknownError, e.Message);
		} finally {
			Building.Dispose();
			Building = null;
			SetBusy(false);
		}
		// A generation may have spent a credit; the account's new count reaches the credits view.
		_ = Session.User?.Sync();

		if (!result.Error.IsError()) {
			Actions.Do(new Core.Actions.Correction([TargetClip], new BuildPromptEffect(Model, result)));
		} else {
			await ShowError(result);
		}
		return result.Error;
	}

	public void StartPromptWatermarkAnimation() {
		if (WatermarkTimer is not null) {
			return;
		}

		int example = 0, length = 0, hold = 0;
		WatermarkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
		WatermarkTimer.Tick += (s, e) => {
			var text = ExamplePrompts[example];
			if (length < text.Length) {
				length++;
			} else if (++hold > 40) {
				// Each example stays whole for about 2.4 s before the next one is typed.
				hold = 0;
				length = 0;
				example = (example + 1) % ExamplePrompts.Length;
			}
			PromptBox.Content.Watermark = ExamplePrompts[example][..length];
		};
		WatermarkTimer.Start();
	}

	public void StopPromptWatermarkAnimation() {
		WatermarkTimer?.Stop();
		WatermarkTimer = null;
		PromptBox.Content.Watermark = DefaultWatermark;
	}

	private void OnProgress(Core.Progress progress) {
		Dispatcher.UIThread.Post(() => {
			if (Building is null) {
				return;
			}
			if (progress.Percent is { } percent) {
				Progress.Percent = percent;
			}
			if (progress.Information is not null) {
				Progress.Label = progress.Information;
			}
		});
	}

	private void SetBusy(bool busy) {
		PromptBox.Content.IsEnabled = !busy;
		PromptBox.Background = (busy ? App.Instance.Theme.TextBoxDisabledBackground : App.Instance.Theme.TextBoxBackground).ToAvaloniaBrush();
		IconSlot.Child = busy ? Busy : PromptIcon;
		SendButton.Icon = busy ? FontIconGlyph.Stop : FontIconGlyph.Send;
		ToolTip.SetTip(SendButton, busy ? "Stop" : "Create");
		Progress.Percent = 0;
		Progress.Label = busy ? "Preparing..." : string.Empty;
		Progress.IsVisible = busy;
		if (busy) {
			StopPromptWatermarkAnimation();
		}
	}

	private async Task ShowError(Result<BuildArtifact> result) {
		var window = TopLevel.GetTopLevel(this) as ProjectWindow;
		switch (result.Error) {
			case Error.TaskCancelled:
			case Error.Aborted:
				return;
			case Error.NotSignedIn:
				// A signed-in user whose session the server no longer accepts is told and signed
				// out locally; anyone else is offered the sign-in.
				if (Session.User is User user) {
					window?.ShowNotSignedInPopup();
					await user.Logout(App.Instance, App.Instance.Authenticator);
				} else {
					window?.ShowLoginPopup("Sign in to create effects from prompts.\nSign up today, it's free!", "Cancel");
				}
				return;
			case Error.NoAiCredits:
				if (window is not null) {
					await window.ShowNoCreditsPopup();
				}
				return;
			default:
				window?.ShowPopup(result.Error.ToFriendlyString() ?? result.Information ?? "We were unable to build this effect.", "Error");
				return;
		}
	}

	/// <summary>
	/// The effect's controls are rebuilt whole, since their layout depends on how many there are;
	/// more than two scroll, as they do not fit under the prompt at the panel's height.
	/// </summary>
	private void ShowControls() {
		if (Controls is not null) {
			Body.Children.Remove(Controls);
		}
		Controls = new EffectControls(Model, TargetClip, Actions, wrap: Model.Controls.Count <= 2, Orientation.Vertical);
		Grid.SetRow(Controls, 2);
		Body.Children.Insert(2, Controls);
	}

	private void UpdateFavorite() {
		var favorite = Favorites.Entries.ContainsKey(Model.Prompt);
		FavoriteButton.IsVisible = Model.Valid;
		FavoriteButton.Filled = favorite;
		ToolTip.SetTip(FavoriteButton, favorite ? "Remove from Favorites" : "Add to Favorites");
	}

	private void OnControlsUpdated(object? sender, EventArgs e) {
		// A build from source during rendering reports from another thread.
		Dispatcher.UIThread.Post(ShowControls);
	}

	private void OnTargetCorrectionChange(object? sender, IStateChange change) {
		// A build, or its undo and redo, brings its prompt and name with it.
		if (change is BuildPromptEffect build && build.Effect == Model) {
			PromptBox.Content.Text = Model.DraftPrompt;
			if (Parent is TabItem tab) {
				tab.Header = Model.Name;
			}
			UpdateFavorite();
		}
	}

}
