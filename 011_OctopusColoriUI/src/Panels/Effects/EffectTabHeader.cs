/*
 * Builds the header for one effect tab: an on/off switch in front of the base tab contents, plus a
 * right-click menu whose commands act on the clicked effect or on the whole selection that
 * includes it. The constructor wires the switch to a toggle command for the single target clip and
 * hooks context requests. OnActiveChanged collapses or shows the switch with animated width and
 * opacity. On a context request, the held modifier keys are read first, then PrepareContextMenu
 * builds items according to the effect kinds, the clipboard contents, marketing mode and those
 * keys, and ContextMenuOpen tracks whether that menu is showing.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Octopus.Colori.Core.Actions;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Share;
using Octopus.Colori.Correction;
using IEffect = Octopus.Colori.Correction.IEffect;
using Octopus.Colori.Correction.Effects;
using Octopus.Colori.Correction.Effects.Library;
using Octopus.Colori.UI.Commands;
using System;
using System.Reflection;

namespace Octopus.Colori.UI.Panels.Effects {
	/// <summary>
	/// Only effects implementing ICustomEffect can be reordered by dragging their header.
	/// </summary>
	public class EffectTabHeader : TabHeader {
		public Switch EffectSwitch { get; private set; }

		public IEffect Effect { get; private set; }

		private Viewbox EffectSwitchContainer { get; set; }

		private bool ContextMenuOpen { get; set; }

		/// <summary>
		/// Every command built here receives the same targetClip, wrapped as a one-element
		/// read-only list, as its parameter.
		/// </summary>
		public EffectTabHeader(TabItem tabItem, IEffect effect, IImageClip targetClip, IActions actions) : base(tabItem, true, true) {
			this.CanReorder = effect is ICustomEffect;
			this.MinWidth = 60;
			this.MaxWidth = 120;
			this.Effect = effect;
			// The switch shows on when the effect is not bypassed.
			this.EffectSwitch = new Switch(!effect.Bypass) {
				Padding = new Thickness(0, 1, 0, 0)
			};
			this.EffectSwitch.Command = new Commands.ToggleEffects(actions, effect);
			this.EffectSwitch.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();

			// The 28-pixel box scales the switch uniformly; OnActiveChanged animates its width
			// between 28 and 0 through the transitions set below.
			this.EffectSwitchContainer = new Viewbox { Width = 28, Height = 28, Margin = new Thickness(-1, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform, Child = EffectSwitch };
			this.EffectSwitchContainer.Transitions = new Transitions {
				new DoubleTransition {
					Property = OpacityProperty,
					Duration = App.Instance.Theme.DefaultTransitionDuration,
					Easing  = App.Instance.Theme.DefaultTransitionEasing
				}, new DoubleTransition {
					Property = WidthProperty,
					Duration = App.Instance.Theme.DefaultTransitionDuration,
					Easing  = App.Instance.Theme.DefaultTransitionEasing
				}
			};

			// Animates spacing changes on the contents panel so the gap closes smoothly together
			// with the collapsing switch.
			this.Contents.Transitions = new Transitions {
				new DoubleTransition {
					Property = StackPanel.SpacingProperty,
					Duration = App.Instance.Theme.DefaultTransitionDuration,
					Easing  = App.Instance.Theme.DefaultTransitionEasing
				}
			};

			Grid.SetColumn(this.EffectSwitchContainer, 0);
			// Inserting at index 0 places the switch before the label and other contents the base
			// header already added.
			this.Contents.Children.Insert(0, this.EffectSwitchContainer);

			// Attach context menu
			this.ContextRequested += (s, e) => OnContextRequested(e, targetClip, actions);
		}

		/// <summary>
		/// Inactive tabs hide the switch by shrinking it to zero width and making it transparent,
		/// and also stop it receiving clicks, so an invisible switch cannot be toggled.
		/// </summary>
		protected override void OnActiveChanged() {
			this.EffectSwitchContainer.Width = Active ? 28 : 0;
			this.EffectSwitchContainer.IsHitTestVisible = Active;
			this.EffectSwitchContainer.Opacity = Active ? 1 : 0;
			base.OnActiveChanged();
		}

		private void OnContextRequested(ContextRequestedEventArgs e, IImageClip targetClip, IActions actions) {
			// Stays None unless the pointer event can be recovered, so the Developer submenu
			// appears only when Control was held during a pointer-driven request.
			var keyModifiers = default(KeyModifiers);
			try {
				// Reads a non-public field through reflection; if the field does not exist the
				// lookup returns null and the modifiers stay at their default, and any exception
				// falls through to the trace message.
				var argsProperty = typeof(ContextRequestedEventArgs).GetField("_pointerEventArgs", BindingFlags.NonPublic | BindingFlags.Instance);
				if (argsProperty?.GetValue(e) is PointerEventArgs pointerArgs) {
					keyModifiers = pointerArgs.KeyModifiers;
				}
			} catch {
				System.Diagnostics.Trace.WriteLine("Failed to get KeyModifiers from ContextRequestedEventArgs, defaulting to None");
			}

			ContextMenu menu = PrepareContextMenu(targetClip, actions, keyModifiers);
			if (menu is not null) {
				// The flag is set to true right after opening and cleared only when this
				// particular menu closes.
				menu.Closed += (s, args) => {
					this.ContextMenuOpen = false;
				};
				menu.Open(this);
				this.ContextMenuOpen = true;
				// Marking the event handled stops it from being handled again further up the tree.
				e.Handled = true;
			}
		}

		private ContextMenu PrepareContextMenu(IImageClip targetClip, IActions actions, KeyModifiers keyModifiers) {
			// Gathers the selected effect headers among the container's children.
			var selectedEffectTabs = this.Container.Children.OfType<EffectTabHeader>().Where(tab => tab.Selected).ToList();
			if (!selectedEffectTabs.Contains(this)) {
				// Either no tabs are selected, or another tab (not this one) is selected - in either case we should only affect the current tab
				selectedEffectTabs = [this];
			}
			var effects = selectedEffectTabs.Select(tab => tab.Effect).ToList();

			var menu = new ContextMenu();

			if (App.Instance.Session.MarketingMode) {
				var hideTabs = new MenuItem();
				hideTabs.Header = "Hide";
				// Hides every tab in the selection, resolving the owning EffectsContainer at click
				// time rather than when the menu is built.
				hideTabs.Command = new Commands.Lambda(() => {
					var controller = this.FindAncestorOfType<EffectsContainer>();
					foreach (var tab in selectedEffectTabs) {
						controller.HideTab(tab.TabItem);
					}
				});
				menu.Items.Add(hideTabs);
				menu.Items.Add(new Separator());
			}

			var enabled = effects.Where(effect => effect.Bypass == false).ToList();
			var disabled = effects.Where(effect => effect.Bypass).ToList();
			// The majority decides: with 2 bypassed and 1 active the item reads Enable and toggles
			// only the 2 bypassed ones; a 1 to 1 tie reads Disable and toggles only the active
			// one.
			bool isEnable = disabled.Count() > enabled.Count();

			var enableDisable = new MenuItem();
			enableDisable.Header = isEnable ? "Enable" : "Disable";
			enableDisable.Icon = new MenuItemIcon(isEnable ? FontIconGlyph.Enable : FontIconGlyph.Disable);
			enableDisable.Command = new Commands.ToggleEffects(actions, isEnable ? disabled.ToHashSet() : enabled.ToHashSet());
			enableDisable.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
			menu.Items.Add(enableDisable);

			menu.Items.Add(new Separator());

			// Cut, Duplicate and Remove appear only when every affected effect is custom; built-in
			// effects offer just toggle, copy, paste, LUT and reset.
			if (effects.All(effect => effect is ICustomEffect)) {
				var cut = new MenuItem();
				cut.Header = "Cut";
				cut.Icon = new MenuItemIcon(FontIconGlyph.Cut);
				cut.Command = new CutEffects(App.Instance, actions, effects.OfType<ICustomEffect>().ToHashSet());
				cut.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
				menu.Items.Add(cut);
			}

			var copy = new MenuItem();
			copy.Header = "Copy";
			copy.Icon = new MenuItemIcon(FontIconGlyph.Copy);
			copy.Command = new CopyEffects(App.Instance, effects.ToHashSet());
			copy.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
			menu.Items.Add(copy);

			var paste = new MenuItem();
			// When the clipboard holds effects, the label names them using the clipboard's
			// description.
			paste.Header = App.Instance.Clipboard is UI.Clipboard.CustomEffects or UI.Clipboard.Effects ? "Paste " + App.Instance.Clipboard.Description : "Paste";
			paste.Icon = new MenuItemIcon(FontIconGlyph.Paste);
			paste.Command = new PasteEffects(App.Instance, actions);
			paste.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
			menu.Items.Add(paste);

			if (effects.All(effect => effect is ICustomEffect)) {
				var duplicate = new MenuItem();
				duplicate.Header = "Duplicate";
				duplicate.Icon = new MenuItemIcon(FontIconGlyph.DuplicateEffect);
				duplicate.Command = new DuplicateEffects(App.Instance, actions, effects.OfType<ICustomEffect>().ToHashSet());
				duplicate.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
				menu.Items.Add(duplicate);
			}

			var window = TopLevel.GetTopLevel(this) as ProjectWindow;
			// The LUT is built from custom effects, effects changed from their defaults, and
			// Exposure even at defaults when the clip already has a LUT applied.
			IEnumerable<IEffect> effectsToCache = effects.Where(effect => effect is ICustomEffect || !effect.IsDefaults || (effect is Exposure && targetClip.CorrectionState.Lut != Lut.None));
			menu.Items.Add(new Separator());
			var createLut = new MenuItem();
			createLut.Header = "Create LUT";
			createLut.Icon = new MenuItemIcon(FontIconGlyph.Lut);
			createLut.Command = new CreateLut(window, App.Instance.License.Correction, targetClip.CorrectionState, effectsToCache.ToList());
			menu.Items.Add(createLut);

			// Reset targets only effects whose settings differ from their defaults.
			var removeEnabled = effects.Where(effect => !effect.IsDefaults);
			menu.Items.Add(new Separator());
			var reset = new MenuItem();
			reset.Header = "Reset";
			reset.Icon = new MenuItemIcon(FontIconGlyph.ResetSettings);
			reset.Command = new Commands.ResetEffects(actions, removeEnabled.ToHashSet());
			reset.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
			menu.Items.Add(reset);

			if (effects.All(effect => effect is ICustomEffect)) {
				var remove = new MenuItem();
				remove.Header = "Remove";
				remove.Icon = new MenuItemIcon(FontIconGlyph.Delete);
				remove.Command = new Commands.RemoveEffects(actions, effects.OfType<ICustomEffect>().ToHashSet());
				remove.CommandParameter = new List<IImageClip> { targetClip }.AsReadOnly();
				menu.Items.Add(remove);

				// Share and Developer entries need exactly one effect, so multi-selections skip
				// them.
				if (selectedEffectTabs.Count == 1) {
					ICustomEffect effect;

					if (effects.First() is Correction.PromptEffect prompt) {
						var hosts = App.Instance.ExternalHosts;
						var preset = prompt as PresetPromptEffect;
						// Share appears for plain prompt effects and remixed presets, or for any
						// prompt when external hosts are registered; an unremixed preset with no
						// hosts gets no Share entry.
						if (preset is null || preset.Remixed || hosts.Count > 0) {
							menu.Items.Add(new Separator());
							var share = new MenuItem() { 
								Header = "Share", 
								Icon = new MenuItemIcon(FontIconGlyph.Share)
							}; 
							// Without a source the whole Share submenu is disabled.
							share.IsEnabled = prompt.Source.HasValue;
							foreach (var host in hosts) {
								share.Items.Add(new MenuItem() {
									Header = "Share to " + host.Label + "...",
									Command = new SharePromptEffectToHost(window!, host),
									CommandParameter = prompt
								});
							}
							// A null preset means a plain prompt effect, which counts as shareable
							// to the community just like a remixed preset.
							if (preset?.Remixed ?? true) {
								share.Items.Add(new MenuItem() {
									Header = "Share to Community...",
									Command = new SharePromptEffect(window!, App.Instance.Session, ControlValueSerialization.All),
									CommandParameter = prompt
								});
								share.Items.Add(new Separator());

								share.Items.Add(new MenuItem() {
									Header = "Export " + prompt.Name + "...",
									Command = new ExportPromptEffect(window!, "colori-effect", ControlValueSerialization.None, false),
									CommandParameter = prompt
								});
							}
							menu.Items.Add(share);
						}
					}

					// Holding Control at request time adds a Developer submenu for the single
					// selected custom effect.
					if (keyModifiers.HasFlag(KeyModifiers.Control)) {
						effect = effects.OfType<ICustomEffect>().First();
						menu.Items.Add(new Separator());
						var developer = new MenuItem();
						developer.IsEnabled = effect.Source.HasValue;
						developer.Header = "Developer";
						developer.Icon = new MenuItemIcon(FontIconGlyph.Code);
						{
							var viewSource = new MenuItem();
							viewSource.IsEnabled = effect.Source.HasValue;
							viewSource.Header = "View GPU source";
							viewSource.Command = new Commands.Lambda(() => {
								if (effect.Source is { } source) {
									// Shows the GPU source text in a modal box, titled with the
									// effect name and the source's API.
									MessageBoxManager.GetMessageBoxStandard(effect.Name + " " + source.Api.ToString() + " source", source.Source, ButtonEnum.Ok, Icon.None, Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(window);
								}
							});
							developer.Items.Add(viewSource);

							var viewMetadata = new MenuItem();
							viewMetadata.IsEnabled = effect.Source.HasValue;
							viewMetadata.Header = "View metadata";
							viewMetadata.Command = new Commands.Lambda(() => {
								if (effect.Source is { } source) {
									MessageBoxManager.GetMessageBoxStandard(effect.Name + " metadata", source.Metadata, ButtonEnum.Ok, Icon.None, Avalonia.Controls.WindowStartupLocation.CenterScreen).ShowWindowDialogAsync(window);
								}
							});
							developer.Items.Add(viewMetadata);
						}
						if (effect is Correction.PromptEffect prompt2) {
							developer.Items.Add(new Separator());
							var export = new MenuItem();
							export.Header = "Export '" + prompt2.Name + "' as Preset...";
							// Unlike the Export item under Share, this export serializes all
							// control values and uses the title as the file name.
							export.Command = new ExportPromptEffect(window, "preset-effect", ControlValueSerialization.All, filenameIsTitle: true);
							export.CommandParameter = prompt2;
							developer.Items.Add(export);
						}
						menu.Items.Add(developer);
					}
				}
			}

			return menu;
		}

		private void OnContextMenuClosed(object? s, RoutedEventArgs args) {
			this.ContextMenuOpen = false;
		}
	}
}
