/*
 * Reports publish progress and results in a panel header. OnLoaded subscribes to the window's
 * publish tree and publisher events and turns them into a status line, which has coloured text, an
 * info or error icon with a tooltip, a percentage progress bar and a file-navigator link. While
 * publishing, the header icon pulses. SetInformation is the one path for status text, and it moves
 * the update onto the UI thread when needed. The tile and titlebar layout overrides add or remove
 * the publish controls and use the publisher state to choose between the progress bar and the
 * playback controls; the two buttons stay null until OnLoaded finds them, so the layout methods
 * check for that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Playback;
using Octopus.Colori.Core.Publish;
using Attr = Avalonia.Controls.ToolTip;

namespace Octopus.Colori.UI.Panels {
	public class PublishPanelHeader: PlaybackPanelHeader {
		/// <summary>
		/// Chooses the text colour, opacity, icon glyph and link visibility that SetInformation
		/// applies.
		/// </summary>
		enum InformationStyle {
			Status,
			Success,
			Warning,
			Error
		}

		public IconButton PublishButton { get; private set; }
		public IconButton AbortPublishButton { get; private set; }

		TextBlock Information { get; set; }
		FontIcon InformationIcon { get; set; }
		Progress Progress { get; set; }
		Hyperlink Hyperlink { get; set; }

		/// <summary>
		/// Each new pulse cancels the previous source first, so only one animation drives the icon
		/// opacity at a time.
		/// </summary>
		System.Threading.CancellationTokenSource IconAnimationCancellationToken { get; set; }

		public PublishPanelHeader(): base() {
			Information = new TextBlock() {
				Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				FontSize = 10,
				TextTrimming = TextTrimming.PrefixCharacterEllipsis,
				Margin = new Thickness(8, 3.5, 0, 0),
				Opacity = 0.5,
				MaxWidth = 200,
				IsVisible = false
			};
			InformationIcon = new FontIcon() {
				Filled = false,
				Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
				VerticalAlignment = VerticalAlignment.Bottom,
				HorizontalAlignment = HorizontalAlignment.Left,
				FontSize = 16,
				IsVisible = false,
				Margin = new Thickness(-7, 0, 0, 0)
			};
			// Starts hidden and transparent; the opacity transition lets it fade in when a publish
			// starts and fade out when it is hidden again.
			Progress = new Progress() {
				Width = 384,
				Height = 22,
				Percent = 0,
				Opacity = 0,
				IsVisible = false,
				Margin = new Thickness(0, 3, -2.5, 0),
				CornerRadius = 5,
				FontWeight = FontWeight.DemiBold,
				Transitions = new Transitions {
					new DoubleTransition {
						Property = Visual.OpacityProperty,
						Duration = App.Instance.Theme.DefaultTransitionDuration,
						Easing = App.Instance.Theme.DefaultTransitionEasing
					}
				}
			};
			// Its click handler is assigned later, once per completed publish item.
			Hyperlink = new Hyperlink(OperatingSystem.IsMacOS() ? "Show in Finder" : "Show in Explorer") {
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				FontSize = 10,
				Margin = new Thickness(-6, 3.5, 0 ,0),
				Padding = new Thickness(0),
				Foreground = App.Instance.Theme.DefaultSuccessTextColor.ToAvaloniaBrush(),
				IsVisible = false,
				AlwaysUnderline = true
			};

			// Hyperlink and Progress are not added here; ApplyTitlebarLayout inserts them and
			// ApplyTileLayout removes them.
			LeftDock.Children.Add(Information);
			LeftDock.Children.Add(InformationIcon);
			DockPanel.SetDock(Progress, Dock.Right);

			// Only the text brush is refreshed here; the icon copies the text foreground on the
			// next SetInformation call.
			App.Instance.ThemeChanged += (s, e) => {
				Information.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
			};
		}

		protected override void OnLoaded(RoutedEventArgs e) {
			base.OnLoaded(e);

			// Looked up by name once the template is loaded and may be null, so the layout methods
			// check before using them.
			PublishButton      = this.FindControl<IconButton>(nameof(PublishButton));
			AbortPublishButton = this.FindControl<IconButton>(nameof(AbortPublishButton));

			var window = TopLevel.GetTopLevel(this) as ProjectWindow;
			var tree = window?.PublishPanelTree;

			// For example, 2 marked out of 5 gives "2 of 5 items marked for publish". The singular
			// wording is used only when the tree holds exactly one item, and an empty tree clears
			// the text.
			var updateInfoLabel = new Action(() => {
				if(tree.ItemCount > 0) {
					var publishedItems = tree.ItemsToPublish.Count();
					if(tree.ItemCount == 1) {
						SetInformation($"{publishedItems} of {tree.ItemCount} item marked for publish");
					} else {
						SetInformation($"{publishedItems} of {tree.ItemCount} items marked for publish");
					}
				} else {
					SetInformation(null);
				}
			});

			tree.ItemsToPublishChanged += (s, args) => {
				updateInfoLabel();
			};
			// Runs once so the label is correct before any change event fires.
			updateInfoLabel();

			window.Publisher.ItemCompleted += (s, args) => {
				// Each completed item replaces the handler, so the link opens the location of the
				// most recently completed item.
				Hyperlink.OnClick = (Hyperlink hyperlink) => {
					App.ShowInFileNavigator(args.Item2.LocalPath);
				};
			};

			// Resets the bar from any earlier run before showing it. Setting IsVisible before
			// Opacity lets the transition fade the bar in.
			window.Publisher.Started += (s, args) => {
				SetInformation(null);
				Progress.Percent = 0;
				Progress.Label = null;
				PlaybackControlsHidden = true;
				Progress.IsVisible = true;
				Progress.Opacity = 1;
				StartIconPulse();
			};
			// Captured by the handler below to limit remaining-time updates to one every 2
			// seconds; null means no estimate has been shown yet.
			System.Diagnostics.Stopwatch timeSinceEstimate = null;
			window.Publisher.Progressed += (s, args) => {
				if(args.Percent != null) {
					// Percent is a fraction, so 0.426 shows as "43%". Updates stop once aborting
					// so they don't overwrite the "Aborted" label.
					Dispatcher.UIThread.Post(() => {
						if(!window.Publisher.IsAborting) {
							Progress.Percent = args.Percent.Value;
							Progress.Label = (Progress.Percent * 100).ToString("N0") + "%";
							if(Layout == PanelHeaderLayout.Tile) {
								Panel.Title = (Progress.Percent * 100).ToString("N0") + "%";
							}
						}
					});
				}
				if(!window.Publisher.IsAborting) {
					if(timeSinceEstimate == null || timeSinceEstimate.Elapsed > TimeSpan.FromSeconds(2)) {
						var estimated = window.Publisher.EstimatedRemaining;
						if(estimated != null) {
							// Minutes are truncated, so 2.9 minutes reads "2 minutes remaining"
							// and anything from 1 up to 2 reads "1 minute". Under a minute the
							// text switches to seconds, and any value of 3 or less is shown as 3.
							if(((int)estimated.Value.TotalMinutes) > 1) {
								SetInformation(((int)estimated.Value.TotalMinutes).ToString("N0") + " minutes remaining");
							} else if(((int)estimated.Value.TotalMinutes) == 1) {
								SetInformation("1 minute remaining");
							} else {
								var seconds = (int)estimated.Value.TotalSeconds;
								SetInformation(seconds <= 3 ? "3 seconds remaining" : seconds.ToString("N0") + " seconds remaining");
							}
							timeSinceEstimate = System.Diagnostics.Stopwatch.StartNew();
						}
					}
				}
			};
			// Shared by Completed and Failed, and only Completed forces the bar to 100%. The
			// summary comes from item states. If every item completed, the text is a success
			// message. If none completed, it is an error. Otherwise it is a warning, for example
			// "3 items published, 2 items didn't publish" for 5 items with 3 completed.
			// moreInformation becomes the icon tooltip.
			var onPublisherStopped = new Action<bool, string>((bool completed, string moreInformation) => {
				Dispatcher.UIThread.Post(() => {
					if(completed) {
						Progress.Percent = 1;
						Progress.Label = "100%";
					}
					StopIconPulse();
				});
				var total = window.Publisher.Items.Count;
				if(window.Publisher.Items.All(i => i.PublishState == Core.Publish.State.Completed)) {
					SetInformation($"{total} " + ((total > 1) ? "items published." : "item published."), InformationStyle.Success);
				} else {
					var successes = window.Publisher.Items.Count(i => i.PublishState == Core.Publish.State.Completed);
					if(successes == 0) {
						SetInformation($"{total} " + ((total > 1) ? "items didn't publish" : "item didn't publish"), InformationStyle.Error, moreInformation);
					} else {
						var failures = total - successes;
						SetInformation($"{successes} " + ((successes > 1) ? "items published" : "item published") + $", {failures} " + ((failures > 1) ? "items didn't publish" : "item didn't publish"), InformationStyle.Warning, moreInformation);
					}
				}
			});
			// Failed checks IsAborting before labelling the bar, so "Aborted" set here is not
			// replaced by "Failed".
			window.Publisher.Aborted += (s, args) => {
				SetInformation("Cancelling...");
				Dispatcher.UIThread.Post(() => {
					Progress.Label = "Aborted";
				});
			};
			window.Publisher.Completed += (s, args) => {
				onPublisherStopped(true, null);
			};
			// The failure argument is a string that is passed on as the tooltip detail.
			window.Publisher.Failed += (s, args) => {
				onPublisherStopped(false, args);
				if(!window.Publisher.IsAborting) {
					Dispatcher.UIThread.Post(() => {
						Progress.Label = "Failed";
					});
				}
			};
		}

		/// <summary>
		/// Tile mode hides the status text and icon and removes the buttons, link and bar. While
		/// publishing, the panel title shows the current percentage instead.
		/// </summary>
		protected override void ApplyTileLayout() {
			base.ApplyTileLayout();

			Information.IsVisible = false;
			InformationIcon.IsVisible = false;
			if(PublishButton != null && Children.Contains(PublishButton)) Children.Remove(PublishButton);
			if(AbortPublishButton != null && Children.Contains(AbortPublishButton)) Children.Remove(AbortPublishButton);
			if(LeftDock.Children.Contains(Hyperlink)) LeftDock.Children.Remove(Hyperlink);
			if(Children.Contains(Progress)) Children.Remove(Progress);

			var window = TopLevel.GetTopLevel(this) as ProjectWindow;
			if(window?.Publisher?.State == Core.Publish.State.Publishing) {
				Panel.Title = (Progress.Percent * 100).ToString("N0") + "%";
				Label.FontFamily = App.Instance.Resources["Open Sans Regular"] as FontFamily;
			}
		}

		protected override void ApplyTitlebarLayout() {
			base.ApplyTitlebarLayout();

			Information.IsVisible = true;
			InformationIcon.IsVisible = true;
			// The link goes just before the last LeftDock child. Because each of the three
			// controls below is inserted at index 0, the final order is AbortPublishButton, then
			// PublishButton, then Progress.
			if(!LeftDock.Children.Contains(Hyperlink)) LeftDock.Children.Insert(LeftDock.Children.Count - 1, Hyperlink);
			if(!Children.Contains(Progress)) Children.Insert(0, Progress);
			if(PublishButton != null && !Children.Contains(PublishButton)) Children.Insert(0, PublishButton);
			if(AbortPublishButton != null && !Children.Contains(AbortPublishButton)) Children.Insert(0, AbortPublishButton);

			var window = TopLevel.GetTopLevel(this) as ProjectWindow;
			var publisher = window?.Publisher;
			// Outside a publish, the bar is hidden and playback controls return; during a publish,
			// the bar stays and the title reads "Publishing…".
			if(publisher?.State != Core.Publish.State.Publishing) {
				PlaybackControlsHidden = false;
				Progress.IsVisible = false;
				Progress.Opacity = 0;
			}
			if(publisher?.State == Core.Publish.State.Publishing) {
				Panel.Title = "Publishing…";
			}
			Label.FontFamily = (FontFamily)"Inter";
		}

		/// <summary>
		/// Opening a clip brings the playback controls back unless a publish is running.
		/// </summary>
		protected override void OnClipOpened(IPlayback playback, EventArgs e) {
			base.OnClipOpened(playback, e);

			var window = TopLevel.GetTopLevel(this) as ProjectWindow;
			if(window?.Publisher?.State != Core.Publish.State.Publishing) {
				PlaybackControlsHidden = false;
				Progress.IsVisible = false;
				Progress.Opacity = 0;
			}
		}

		/// <summary>
		/// Null text clears the line. The glyph is reset on each call and set again only when
		/// moreInformation is given: Info for Status and Success, Error for Warning and Error. Only
		/// Success shows the file-navigator link.
		/// </summary>
		void SetInformation(string text, InformationStyle style = InformationStyle.Status, string moreInformation = null) {
			var updateInformation = new Action(() => {
				Information.Text = text;
				Attr.SetTip(InformationIcon, moreInformation);
				InformationIcon.Icon = FontIconGlyph.None;
				switch(style) {
					case InformationStyle.Status:
						Information.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
						Information.Opacity = 0.5;
						if(moreInformation != null) InformationIcon.Icon = FontIconGlyph.Info;
						Hyperlink.IsVisible = false;
						break;
					case InformationStyle.Success:
						Information.Foreground = App.Instance.Theme.DefaultSuccessTextColor.ToAvaloniaBrush();
						Information.Opacity = 1;
						if(moreInformation != null) InformationIcon.Icon = FontIconGlyph.Info;
						Hyperlink.IsVisible = true;
						break;
					case InformationStyle.Warning:
						Information.Foreground = App.Instance.Theme.DefaultWarningTextColor.ToAvaloniaBrush();
						Information.Opacity = 1;
						if(moreInformation != null) InformationIcon.Icon = FontIconGlyph.Error;
						Hyperlink.IsVisible = false;
						break;
					case InformationStyle.Error:
						Information.Foreground = App.Instance.Theme.DefaultErrorTextColor.ToAvaloniaBrush();
						Information.Opacity = 1;
						if(moreInformation != null) InformationIcon.Icon = FontIconGlyph.Error;
						Hyperlink.IsVisible = false;
						break;
				}
				// The icon follows the text colour and opacity for every style.
				InformationIcon.Foreground = Information.Foreground;
				InformationIcon.Opacity = Information.Opacity;
			});
			// Runs immediately on the UI thread; otherwise the update is posted to it, so callers
			// on any thread can use this method.
			if(Dispatcher.UIThread.CheckAccess()) {
				updateInformation();
			} else {
				Dispatcher.UIThread.Post(() => {
					updateInformation();
				});
			}
		}

		/// <summary>
		/// Restores full opacity so the icon does not stay dim at whatever point the animation was
		/// cancelled.
		/// </summary>
		void StopIconPulse() {
			IconAnimationCancellationToken?.Cancel();
			IconAnimationCancellationToken = null;
			Icon.Opacity = 1;
		}
		void StartIconPulse() {
			IconAnimationCancellationToken?.Cancel();
			IconAnimationCancellationToken = new System.Threading.CancellationTokenSource();
			var ct = IconAnimationCancellationToken.Token;
			// Each pass takes 650 ms, and alternating direction gives 0.25 → 1 → 0.25 repeatedly
			// until the token is cancelled.
			var animation = new Animation() {
				Duration = TimeSpan.FromMilliseconds(650),
				IterationCount = IterationCount.Infinite,
				PlaybackDirection = PlaybackDirection.Alternate,
				FillMode = FillMode.Forward,
				Easing = new LinearEasing(),
				Children = {
					new KeyFrame {
						Cue = new Cue(0),
						Setters = {
							new Setter {
								Property = Visual.OpacityProperty,
								Value = 0.25
							}
						}
					},
					new KeyFrame {
						Cue = new Cue(1),
						Setters = {
							new Setter {
								Property = Visual.OpacityProperty,
								Value = 1.0
							}
						}
					}
				}
			};
			animation.RunAsync(Icon, ct);
		}
	}
}
