/*
 * Builds the video export options panel (codec, quality, container, output location and filename),
 * reading and writing session.PublishConfiguration. The constructor narrows the license's writable
 * video formats to a codec list and a set of paid-only codecs, and moves the configured codec into
 * what the user may use. It then creates the codec and quality drop-downs, whose menus are rebuilt
 * by factory functions each time they open. Every codec, preset or container change ends in Build,
 * which clears Content and re-adds the controls in a fixed order. The constructor's final
 * OnCodecChanged call must come after Codec, Quality and CodecQualityContainer are assigned,
 * because Build uses all three.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using DotNext.Collections.Generic;
using Octopus.Colori.Authentication;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.Server.Api;
using Octopus.Colori.UI.Commands;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Octopus.Colori.UI.Panels.Export.Configuration
{
	/// <summary>
	/// Extends the shared File panel, which supplies Session, Content, Filename and the
	/// quality-option helpers used below.
	/// </summary>
	public class Video : File
	{
		/// <summary>
		/// Codec and Quality are created once and survive every Build, which only re-parents them.
		/// </summary>
		private DropDownWithLabel Codec { get; }
		private DropDownWithLabel Quality { get; }

		private Grid CodecQualityContainer { get; }

		/// <summary>
		/// Kept so that a preset change can rebuild from the same supported formats used at
		/// construction.
		/// </summary>
		private ILicense License { get; }

		public Video(ILicense license, IAppSession session, PublishTree publishTree) : base("Video file options", session, publishTree, FontIconGlyph.VideoFile)
		{
			License = license;

			// A deferred query, so each Contains, First and foreach below re-filters the license
			// formats. It yields each codec once, even when several containers support it.
			var codecs = license.SupportedFormats.Where(f => f is ISupportedVideoFormat && f.Operation == SupportedFormatOperation.Write)
				.Select(f => f.Codec).Distinct();

			// A codec counts as paid if any of its writable video formats requires a Paid
			// subscription for writing.
			var proCodecs = license.SupportedFormats
				.Where(f => f is ISupportedVideoFormat && f.Operation == SupportedFormatOperation.Write &&
					f.RequiredSubscription[SupportedFormatOperation.Write] == Subscription.Paid)
				.Select(f => f.Codec).Distinct();

			bool isProCodec(Core.Codec codec) => proCodecs.Contains(codec);

			// Falls back to the first writable codec. First throws if the license has no writable
			// video codec. Codec.Unknown (Match Source) is also replaced here unless some format
			// lists it.
			if (!codecs.Contains(session.PublishConfiguration.VideoCodec))
			{
				session.PublishConfiguration.VideoCodec = codecs.First();
			}

			// A user without a paid subscription cannot keep a paid codec. First with this
			// predicate throws if every codec is paid.
			if (isProCodec(session.PublishConfiguration.VideoCodec) && !IsProUser(session))
			{
				session.PublishConfiguration.VideoCodec = codecs.First(c => !isProCodec(c));
			}

			// Runs each time the drop-down opens, so the check marks reflect the codec chosen at
			// that moment.
			ContextMenu codecDropDown(DropDown dropDown)
			{
				var menu = new ContextMenu();

				menu.Items.Add(new MenuItem
				{
					Header = "Match Source",
					IsChecked = session.PublishConfiguration.VideoCodec == Octopus.Colori.Core.Codec.Unknown,
					ToggleType = MenuItemToggleType.Radio,
					Command = new Lambda(() =>
					{
						session.PublishConfiguration.VideoCodec = Octopus.Colori.Core.Codec.Unknown;

						OnCodecChanged(license.SupportedFormats);
					})
				});

				menu.Items.Add(new Separator());

				// All ProRes variants share one parent item, created at the first ProRes codec
				// met. Its locked look is decided by that first codec only.
				MenuItem proResOption = null;

				foreach (var codec in codecs)
				{
					if (codec.IsProRes())
					{
						if (proResOption is null)
						{
							proResOption = new MenuItem()
							{
								Header = isProCodec(codec) && !IsProUser(session)
									? ProCodecMenuOption("Apple ProRes", session)
									: "Apple ProRes"
							};

							// For a locked user the parent item only offers an upgrade when signed
							// in, or a sign-in prompt otherwise. Nothing happens unless the top
							// level is a ProjectWindow.
							if (isProCodec(codec) && !IsProUser(session))
							{
								proResOption.Command = new Lambda(() =>
								{
									if (TopLevel.GetTopLevel(this) is ProjectWindow window)
									{
										if (session.User is User user)
										{
											(new UpgradeAccount(window)).Execute(user);
										}
										else
										{
											window.ShowLoginPopup("Sign in to publish with professional codecs including Apple ProRes.", "Cancel");
										}
									}
								});
							}

							menu.Items.Add(proResOption);
						}
					}
					else
					{
						// Header is plain text when the codec is usable, otherwise the dimmed
						// label with an Upgrade or Sign in link.
						var codecOption = !isProCodec(codec) || IsProUser(session) 
							? (object)codec.CodecDescription()
							: ProCodecMenuOption(codec.CodecDescription(), session);

						menu.Items.Add(new MenuItem
						{
							Header = codecOption,
							IsChecked = codec == session.PublishConfiguration.VideoCodec,
							ToggleType = MenuItemToggleType.Radio,
							Command = new Lambda(() =>
							{
								// Clicking a locked codec leaves the configuration unchanged and
								// only offers an upgrade or sign-in.
								if (isProCodec(codec) && !IsProUser(session))
								{
									if (TopLevel.GetTopLevel(this) is ProjectWindow window)
									{
										if (session.User is User user)
										{
											var upgrader = new UpgradeAccount(window);

											upgrader.Execute(user);
										}
										else
										{
											window.ShowLoginPopup("Sign in to publish with professional codecs including " + codec.CodecDescription() + ".", "Cancel");
										}
									}
								}
								else
								{
									session.PublishConfiguration.VideoCodec = codec;

									OnCodecChanged(license.SupportedFormats);
								}
							})
						});
					}
				}

				// Adds only the variants this user may pick. A non-paid user whose ProRes codecs
				// are all paid gets a parent item with no children.
				if (proResOption is not null)
				{
					codecs.Where(c => c.IsProRes())
						.ForEach(proresCodec =>
						{
							if (!isProCodec(proresCodec) || IsProUser(session))
							{
								proResOption.Items.Add(new MenuItem()
								{
									Header = proresCodec.CodecDescription(),
									IsChecked = proresCodec == session.PublishConfiguration.VideoCodec,
									ToggleType = MenuItemToggleType.Radio,
									Command = new Lambda(() =>
									{
										session.PublishConfiguration.VideoCodec = proresCodec;

										OnCodecChanged(license.SupportedFormats);
									})
								});
							}
						});
				}

				return menu;
			}

			// The initial text is only a placeholder. Build overwrites it with the configured
			// codec or "Match Source".
			Codec = new DropDownWithLabel("Codec", codecs.First().CodecDescription(), codecDropDown)
			{
				MinWidth = 0,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			Grid.SetColumn(Codec, 0);

			ContextMenu qualityDropDown(DropDown dropDown)
			{
				var menu = new ContextMenu();

				// Presets come from the encoder for the current codec, container and user. With no
				// encoder, presets is null and the menu offers only Custom.
				var presets = license.FindEncoder(session.PublishConfiguration.VideoCodec,
					session.PublishConfiguration.VideoContainer, session.User)?.Presets(session.PublishConfiguration.VideoCodec);

				if (presets is not null)
				{
					foreach (var preset in presets)
					{
						var pMenuItem = new MenuItem()
						{
							Header = preset.Key,
							IsChecked = session.PublishConfiguration.VideoQualityPreset == preset.Key,
							ToggleType = MenuItemToggleType.Radio,
							Command = new Lambda(() =>
							{
								OnCodecQualityPresetChanged(dropDown, preset.Key);
							})
						};
						menu.Items.Add(pMenuItem);

						// Puts a separator after a preset named "default" in any letter case,
						// setting it apart from the rest.
						if (string.Equals(preset.Key, "default", StringComparison.OrdinalIgnoreCase)) menu.Items.Add(new Separator());
					}
				}

				menu.Items.Add(new Separator());

				// Custom corresponds to a null preset. Choosing it makes Build append the
				// individual quality options.
				var customMenuItem = new MenuItem()
				{
					Header = "Custom",
					IsChecked = session.PublishConfiguration.VideoQualityPreset is null,
					ToggleType = MenuItemToggleType.Radio,
					Command = new Lambda(() =>
					{
						OnCodecQualityPresetChanged(dropDown, null);
					})
				};
				menu.Items.Add(customMenuItem);

				return menu;
			}

			// A null preset shows as "Custom", matching the menu's checked item.
			Quality = new DropDownWithLabel("Quality", session.PublishConfiguration.VideoQualityPreset ?? "Custom", qualityDropDown)
			{
				MinWidth = 128,
				HorizontalAlignment = HorizontalAlignment.Stretch
			};
			Grid.SetColumn(Quality, 1);

			CodecQualityContainer = new Grid()
			{
				ColumnDefinitions = new ColumnDefinitions("*,*"),
				ColumnSpacing = 48
			};

			// Only Quality goes in the grid here. Build inserts Codec at index 0 when the encoder
			// has options, so the two share one row.
			CodecQualityContainer.Children.Add(Quality);

			// The first Build, which also sets the codec label and may correct the container.
			OnCodecChanged(license.SupportedFormats);
		}

		/// <summary>
		/// Paid means signed in with a Paid subscription. Signed-out sessions always count as not
		/// paid.
		/// </summary>
		private bool IsProUser(IAppSession session) => session.User != null && session.User.Subscription == Subscription.Paid;

		/// <summary>
		/// Locked-codec header: dimmed text, an "Upgrade" or "Sign in" link depending on whether a
		/// user is signed in, and a matching tooltip.
		/// </summary>
		private Control ProCodecMenuOption(string text, IAppSession session)
		{
			var sp = new StackPanel()
			{
				Orientation = Orientation.Horizontal,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
				Spacing = 4
			};

			sp.Children.Add(new TextBlock
			{
				Opacity = 0.4,
				Text = text,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
			});

			sp.Children.Add(new Hyperlink(session.User is User ? "Upgrade" : "Sign in", null, null)
			{
				Padding = new Thickness(0),
				AlwaysUnderline = true,
				VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
			});

			var tooltip = session.User is User ? "Upgrade to Pro to publish with " + text : "Sign in to publish with " + text;
			Avalonia.Controls.ToolTip.SetTip(sp, tooltip);

			return sp;
		}

		/// <summary>
		/// With one item, the name keeps the item's base name and takes the container's first
		/// extension. Any other count sets the filename to null, shown as a disabled "Match
		/// Source".
		/// </summary>
		protected override void UpdateFilename(HashSet<IPublishable> itemsToPublish)
		{
			if (itemsToPublish.Count == 1 && itemsToPublish.First() is IItem item)
			{
				Session.PublishConfiguration.Filename = System.IO.Path.GetFileNameWithoutExtension(item.Name) + Session.PublishConfiguration.VideoContainer.Extension(true).First();

				Filename.TextBox.Content.Text = Session.PublishConfiguration.Filename;
				Filename.IsEnabled = true;
			}
			else
			{
				Session.PublishConfiguration.Filename = null;
				Filename.IsEnabled = false;
				Filename.TextBox.Content.Text = "Match Source";
			}
		}

		private async Task OnClickLocation(Hyperlink hyperlink)
		{
			var provider = (TopLevel.GetTopLevel(this) as Window)!.StorageProvider;
			// The start folder is resolved synchronously from the current output folder before the
			// picker opens.
			var suggestedStartLocation = provider.TryGetFolderFromPathAsync(Session.PublishConfiguration.VideoOutputFolder.LocalPath).Result;

			var result = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
			{
				Title = "Select destination folder",
				AllowMultiple = false,
				SuggestedStartLocation = suggestedStartLocation
			});

			// A cancelled picker returns an empty list, leaving the folder and link text
			// unchanged.
			if (result.Count > 0)
			{
				Session.PublishConfiguration.VideoOutputFolder = result[0].Path;

				hyperlink.Text = Session.PublishConfiguration.VideoOutputFolder.LocalPath;
			}
		}

		/// <summary>
		/// Rebuilds after storing the preset, because switching to or from Custom adds or removes
		/// the quality option controls.
		/// </summary>
		private void OnCodecQualityPresetChanged(DropDown dropDown, string preset)
		{
			Session.PublishConfiguration.VideoQualityPreset = preset;

			dropDown.Value.Text = preset ?? "Custom";

			Build(License.SupportedFormats);
		}

		/// <summary>
		/// Content is emptied and rebuilt in this order: filename, separator, location, separator,
		/// container (only for a concrete codec), the codec or codec-and-quality row, and custom
		/// options.
		/// </summary>
		private void Build(IReadOnlyCollection<ISupportedFormat> supportedFormats)
		{
			Codec.DropDown.Value.Text = Session.PublishConfiguration.VideoCodec == Octopus.Colori.Core.Codec.Unknown ? "Match Source" : Session.PublishConfiguration.VideoCodec.CodecDescription(); 

			Content.Children.Clear();

			Content.Children.Add(Filename);

			Content.Children.Add(new OptionSeparator(new Thickness(0, 7, 0, 1)));

			var locationDropDownFactory = new Func<Hyperlink, ContextMenu>(_ =>
			{
				var menu = new ContextMenu();

				menu.Items.Add(new MenuItem
				{
					Header = OperatingSystem.IsMacOS() ? "Show in Finder..." : "Open in Explorer...",
					Icon = new MenuItemIcon(FontIconGlyph.Explorer, true),
					Command = new Lambda(() =>
					{
						App.ShowInFileNavigator(Session.PublishConfiguration.VideoOutputFolder.LocalPath);
					})
				});

				return menu;
			});
			var locationHyperlink = new HyperlinkWithLabel("Location", Session.PublishConfiguration.VideoOutputFolder.LocalPath, OnClickLocation, locationDropDownFactory)
			{ 
				Hyperlink = { MaxWidth = 160 }
			};
			Content.Children.Add(locationHyperlink);

			Content.Children.Add(new OptionSeparator(new Thickness(0, 0, 0, 6)));

			// Match Source has no container choice, so the container row is omitted and the stored
			// container is left as is.
			if (Session.PublishConfiguration.VideoCodec != Octopus.Colori.Core.Codec.Unknown)
			{
				var containers = supportedFormats.Where(f => f is ISupportedVideoFormat && f.Operation == SupportedFormatOperation.Write 
					&& f.Codec == Session.PublishConfiguration.VideoCodec)
					.Select(f => f.Container).Distinct()
					.ToArray();

				// If the current container cannot carry the codec, the first container that can is
				// chosen and the filename extension follows it.
				if (!containers.Contains(Session.PublishConfiguration.VideoContainer))
				{
					Session.PublishConfiguration.VideoContainer = containers.First();

					OnContainerChanged();
				}

				var containerDropDownFactory = new Func<DropDown, ContextMenu>(dropDown =>
				{
					var menu = new ContextMenu();

					foreach (var container in containers)
					{
						var item = new MenuItem
						{
							Header = container.ContainerDescription(true),
							IsChecked = container == Session.PublishConfiguration.VideoContainer,
							ToggleType = MenuItemToggleType.Radio,
							Command = new Lambda(() =>
							{
								// Updates the label directly, because choosing a container does
								// not trigger a rebuild.
								dropDown.Value.Text = container.ContainerDescription(true);

								Session.PublishConfiguration.VideoContainer = container;

								OnContainerChanged();
							})
						};

						menu.Items.Add(item);
					}

					return menu;
				});

				var containerDropDown = new DropDownWithLabel("Container", Session.PublishConfiguration.VideoContainer.ContainerDescription(true), containerDropDownFactory);
				Content.Children.Add(containerDropDown);
			}

			// A control can have only one parent. Codec is therefore taken out of the grid before
			// being added straight to Content, and put back at index 0 when quality options exist.
			if (EncoderHasQualityOptions())
			{
				if (!CodecQualityContainer.Children.Contains(Codec))
				{
					CodecQualityContainer.Children.Insert(0, Codec);
				}

				Content.Children.Add(CodecQualityContainer);
	  		}
			else
			{
				if (CodecQualityContainer.Children.Contains(Codec))
				{
					CodecQualityContainer.Children.Remove(Codec);
				}

				Content.Children.Add(Codec);

			}

			// Only the Custom preset shows per-option controls. A named preset hides them.
			if (Session.PublishConfiguration.VideoQualityPreset is null)
			{
				var encoder = License.FindEncoder(Session.PublishConfiguration.VideoCodec, Session.PublishConfiguration.VideoContainer, Session.User);

				if (encoder is not null)
				{
					var options = encoder.Options(Session.PublishConfiguration.VideoCodec);
					if (options.Any()) Content.Children.Add(new OptionSeparator());

					PopulateQualityOptions(encoder, Session.PublishConfiguration.VideoCodec, Content.Children);
				}
			}
		}

		private bool EncoderHasQualityOptions()
		{
			// Reads the license from App.Instance, not from the License property set in the
			// constructor.
			var encoder = App.Instance.License.FindEncoder(Session.PublishConfiguration.VideoCodec, Session.PublishConfiguration.VideoContainer, Session.User);
			
			return encoder is not null && encoder.Options(Session.PublishConfiguration.VideoCodec).Any();
		}

		private void OnCodecChanged(IReadOnlyCollection<ISupportedFormat> supportedFormats)
		{
			Build(supportedFormats);
		}

		private void OnContainerChanged()
		{
			// A null filename means Match Source and needs no extension change. Otherwise the
			// extension is swapped: "clip.mov" becomes "clip" followed by the new container's
			// first extension.
			if (Session.PublishConfiguration.Filename is not null)
			{
				var ext = Session.PublishConfiguration.VideoContainer;

				Session.PublishConfiguration.Filename = System.IO.Path.GetFileNameWithoutExtension(Session.PublishConfiguration.Filename) + ext.Extension(true).First();

				Filename.TextBox.Content.Text = Session.PublishConfiguration.Filename;
			}
		}
	}
}
