using System.Linq.Expressions;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Octopus.Colori.Core;
using Octopus.Colori.Core.Maths;
using Octopus.Colori.Core.Project;
using Vector = Avalonia.Vector;
using Octopus.Colori.Correction;
using IO = Octopus.Colori.Core.IO;
using Path = System.IO.Path;

namespace Octopus.Colori.UI.Panels;

public static class Extensions {
	/// <summary>
	/// Display header for each text column. An id with no case here throws, so every new column
	/// needs a label.
	/// </summary>
	public static string Label(this ItemTreeColumn id) {
		return id switch {
			ItemTreeColumn.Status => "Status",
			ItemTreeColumn.ColorCorrection => "Color Correction",
			ItemTreeColumn.Dimensions => "Dimensions",
			ItemTreeColumn.Framerate => "Frame rate",
			ItemTreeColumn.Duration => "Duration",
			ItemTreeColumn.Lut => "LUT",
			ItemTreeColumn.Gamma => "Gamma",
			ItemTreeColumn.Codec => "Codec",
			ItemTreeColumn.Audio => "Audio",
			ItemTreeColumn.StartTimecode => "Start Timecode",
			ItemTreeColumn.PlaybackRate => "Playback Rate",
			_ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
		};
	}

	/// <summary>
	/// Returns the text getter for a text column. Every non-clip item, and any clip whose metadata
	/// is missing or has the wrong concrete type, yields an empty string rather than null.
	/// </summary>
	public static Func<IItem, string> Lambda(this ItemTreeColumn id) {
		return id switch {
			ItemTreeColumn.Status => item => item is IClip c ? c.Status.Description() : "",
			ItemTreeColumn.Dimensions => item => {
				if (item is IClip c) {
					// Make sure any async metadata has been read
					c.ReadMetadata(App.Instance.License);

					// Get the metadata (cast it, it's an interface but we really want to access Metadata.Dimensions, which is on the concrete implementation)
					var m = c.Metadata as IO.Image.Metadata;

					return m?.Dimensions.ToNiceString() ?? "";
				}

				return "";
			}
			,
			ItemTreeColumn.Framerate => item => {
				if (item is IVideoClip v) {
					// Make sure any async metadata has been read
					v.ReadMetadata(App.Instance.License);

					// Get the metadata (cast it, it's an interface but we really want to access Metadata.Framerate, which is on the concrete implementation)
					var m = v.Metadata as IO.Video.Metadata;

					if (m != null) {
						return m.Framerate.ToString(true) + " fps";
					}
				}

				return "";
			}
			,
			ItemTreeColumn.Duration => item => {
				if (item is IVideoClip v) {
					// Make sure any async metadata has been read
					v.ReadMetadata(App.Instance.License);

					// Get the metadata (cast it, it's an interface but we really want to access Metadata.Framerate, which is on the concrete implementation)
					var m = v.Metadata as IO.Video.Metadata;

					if (m != null) {
						// Convert the metadata's duration in frames to a timecode, and print it for display
						return new Core.Maths.Timecode(m.DurationFrames, m.Framerate).PrettyPrint();
					}
				}

				return "";
			}
			,
			ItemTreeColumn.Lut => item => {
				if (item is IImageClip i) {
					if (i.CorrectionState.Lut == Correction.Lut.None) return "";

					if (i.CorrectionState.Lut == Correction.Lut.Custom)
						return Path.GetFileName(i.CorrectionState.CustomLutPath!.LocalPath);

					// Get the short name for the LUT, i.e. "Rec.709"
					return i.CorrectionState.Lut.ShortLabel();
				}

				return "";
			}
			,
			ItemTreeColumn.Gamma => item => {
				if (item is IImageClip i) {
					// -1 marks "no gamma known" for a clip without an explicit space and without
					// image metadata. What Label() returns for it is decided there.
					var g = (Correction.GammaSpace)(-1);

					// A gamma space chosen by the user wins over the one read from the file's
					// metadata.
					if (i.CorrectionState.ExplicitGammaSpace != null) {
						// If the user's manually set an Input Color Space via the effects panel, use it
						g = (Correction.GammaSpace)i.CorrectionState.ExplicitGammaSpace;
					} else if (i.Metadata is IO.Image.Metadata m) {
						// Otherwise, get the gamma space via the metadata
						g = m.GammaSpace;
					}

					return g.Label();
				}

				return "";
			}
			,
			ItemTreeColumn.Codec => item => {
				if (item is IImageClip i) {
					// Make sure any async metadata has been read
					i.ReadMetadata(App.Instance.License);

					if (i.Metadata is IO.Image.IMetadata m) {
						return m.Codec.CodecDescription();
					}
				}

				return "";
			}
			,
			ItemTreeColumn.Audio => item => {
				if (item is IClip c) {
					// Make sure any async metadata has been read
					c.ReadMetadata(App.Instance.License);

					if (c.Metadata is IO.Audio.IMetadata am) {
						// Check if the video file has audio. This check is rendundant with AudioMetadata.IsEmpty, as it sets empty
						// if the channelCount or sampleRate aren't set; but it's useful here so we can check for IVideoMetadata.HasAudio first.
						if (c.Metadata is IO.Video.IMetadata { HasAudio: false }) {
							return "";
						}

						// Sample rate in Hz is shown in kHz to one decimal place, for example
						// 48000 gives "48 kHz" and 44100 gives "44.1 kHz". Channel counts with no
						// name, such as 4, print as "4 channels".
						return (am.SampleRate / 1000.0).ToString("0.#") + " kHz, " + am.ChannelCount switch {
							1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", var x => x + " channels"
						};
					}
				}

				return "";
			}
			,
			ItemTreeColumn.StartTimecode => item => {
				if (item is IVideoClip v) {
					// Make sure any async metadata has been read
					v.ReadMetadata(App.Instance.License);

					// Get the metadata (cast it, it's an interface but we really want to access Metadata.StartTimecode, which is on the concrete implementation)
					var m = v.Metadata as IO.Video.Metadata;

					if (m?.StartTimecode != null) {
						// Print timecode out at full length (i.e. this format: 01:10:09.24)
						return m.StartTimecode.Value.FullPrint();
					}
				}

				return "";
			}
			,
			ItemTreeColumn.PlaybackRate => item => {
				if (item is IVideoClip v) {
					if (v.PlaybackRate != null) {
						return v.PlaybackRate.Value.ToString(true) + " fps";
					}
				}

				return "";
			}
			,
			_ => throw new ArgumentOutOfRangeException(nameof(id), id, null)
		};
	}
}

public class ItemTreeCorrectionColumn : IItemTreeColumn {
	public bool Visible { get; set; }
	private TemplateColumn<IItem> Column { get; set; }

	public ItemTreeCorrectionColumn(bool visible = true) {
		Visible = visible;

		Column = new TemplateColumn<IItem>("Correction", new FuncDataTemplate<IItem>((item, _) => {
				// A cell with no item renders nothing. An item that is not an image clip gets an
				// empty stack.
				if (item == null) return null;

				// Stack for the icons we may end up returning
				var s = new StackPanel { Orientation = Orientation.Horizontal };

				if (item is IImageClip i) {
					// Vertically & horizontally align the icons and show appropriate tooltips
					if (!i.CorrectionState.Exposure.IsDefaults) {
						var t = new FontIcon { Icon = FontIconGlyph.Tone, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Filled = false, FontSize = 18 };

						ToolTip.SetTip(t, "Exposure");

						s.Children.Add(t);
					}

					if (!i.CorrectionState.Temperature.IsDefaults) {
						var t = new FontIcon { Icon = FontIconGlyph.Temperature, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Filled = false, FontSize = 18 };

						ToolTip.SetTip(t, "Temperature");

						s.Children.Add(t);
					}

					if (i.CorrectionState.Lut != Correction.Lut.None) {
						var t = new FontIcon { Icon = FontIconGlyph.Lut, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Filled = false, FontSize = 18 };

						// The path is only used when the LUT kind is Custom, so a leftover path on
						// a built-in LUT still shows that LUT's short label.
						var customLutPath = i.CorrectionState.CustomLutPath is not null &&
											i.CorrectionState.Lut == Correction.Lut.Custom
							? i.CorrectionState.CustomLutPath
							: null;

						string lutName = customLutPath is not null
							? Path.GetFileName(customLutPath.LocalPath)
							: i.CorrectionState.Lut.ShortLabel();

						ToolTip.SetTip(t, "LUT: " + lutName);

						s.Children.Add(t);

						// Failure reporting only applies to custom LUT files, and only when the
						// license exposes a correction library.
						if (customLutPath is not null && App.Instance.License.Correction is not null) {
							Action<string> handleLutFailed = (reason) => {
								t.Foreground = App.Instance.Theme.DefaultErrorTextColor.ToAvaloniaBrush();
								ToolTip.SetTip(t, $"LUT: {lutName} ({reason})");
							};

							// A LUT that already failed before this cell was built is recoloured
							// straight away. Otherwise the icon waits for a later failure event
							// that matches this exact path.
							if (App.Instance.License.Correction.LutLibrary.FailedCustomLuts
								.TryGetValue(customLutPath, out var reason)
							) {
								handleLutFailed(reason);
							} else {
								// The icon listens only while it is shown, so icons of cells
								// rebuilt while scrolling go with their cells.
								var lutLibrary = App.Instance.License.Correction.LutLibrary;
								EventHandler<Tuple<Uri, string>> onCustomLutFailed = (_, args) => {
									if (args.Item1 == customLutPath) {
										handleLutFailed(args.Item2);
									}
								};
								t.AttachedToVisualTree += (_, _) => lutLibrary.CustomLutFailed += onCustomLutFailed;
								t.DetachedFromVisualTree += (_, _) => lutLibrary.CustomLutFailed -= onCustomLutFailed;
							}
						}
					}

					// Each effect gets its own filled wand icon, so the same effect applied twice
					// shows two icons.
					foreach (var e in i.CorrectionState.Effects) {
						var t = new FontIcon { Icon = FontIconGlyph.Wand, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left, Filled = true, FontSize = 18 };

						ToolTip.SetTip(t, e.Name);

						s.Children.Add(t);
					}
				}

				return s;
			}, false
		));
	}

	public void Add(ColumnList<IItem> columns) {
		if (!columns.Contains(Column)) {
			columns.Add(Column);
		}
	}

	public void AddIfVisible(ColumnList<IItem> columns) {
		if (Visible) Add(columns);
	}

	public void Remove(ColumnList<IItem> columns) {
		if (columns.Contains(Column)) {
			columns.Remove(Column);
		}
	}
}

public class ItemTreeStatusColumn : IItemTreeColumn {
	public bool Visible { get; set; }
	private TemplateColumn<IItem> Column { get; set; }

	public ItemTreeStatusColumn(bool visible = false) {
		Visible = visible;

		Func<string, TextBlock> createTextBlock = text => {
			var textBlock = new TextBlock {
				Text = text,
				TextWrapping = TextWrapping.NoWrap,
				TextTrimming = TextTrimming.CharacterEllipsis,
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Left,
				Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush(),
				FontSize = 11,
				Padding = new Thickness(4, 0, 2, 0),
			};

			// Each text block subscribes to the app-wide theme event only while it is attached to
			// the visual tree, as the name cells of ItemTree do.
			void OnThemeChanged(object? sender, Core.ITheme theme) {
				textBlock.Foreground = theme.DefaultTextColor.ToAvaloniaBrush();
			}

			textBlock.AttachedToVisualTree += (_, _) => {
				OnThemeChanged(null, App.Instance.Theme);
				App.Instance.ThemeChanged += OnThemeChanged;
			};
			textBlock.DetachedFromVisualTree += (_, _) => App.Instance.ThemeChanged -= OnThemeChanged;

			return textBlock;
		};

		Column = new TemplateColumn<IItem>("Status", new FuncDataTemplate<IItem>((item, _) => {
				// Publish state takes priority over the clip status. Failed, Queued, Publishing
				// and Published replace the plain status text, and any other publish state falls
				// through to the clip status below.
				if (item is Colori.Core.Publish.IPublishable p) {
					switch (p.PublishState) {
						case Colori.Core.Publish.State.Failed: return createTextBlock("Failed");
						case Colori.Core.Publish.State.Queued: return createTextBlock("Queued");

						case Colori.Core.Publish.State.Publishing:
						case Colori.Core.Publish.State.Published: {
							// A finished publish starts at 100% and an in-progress one at 0%,
							// until the first progress event arrives.
							var progress = new Progress {
								Height = 17,
								Margin = new Thickness(2, 0),
								VerticalAlignment = VerticalAlignment.Center,
								CornerRadius = 3,
								Label = p.PublishState == Colori.Core.Publish.State.Published ? "Published" : "Publishing…",
								Percent = p.PublishState == Colori.Core.Publish.State.Published ? 1 : 0,
							};

							// Progress events are marshalled to the UI thread before they touch
							// the control. A null percent keeps the last bar value, and the
							// percentage tooltip is only shown while publishing.
							p.PublishProgressChanged += (s, e) => {
								Dispatcher.UIThread.Post(() => {
									if (e.Percent != null) {
										progress.Percent = e.Percent.Value;
									}

									if (p.PublishState == Colori.Core.Publish.State.Publishing && p.PublishProgress.Percent != null) {
										ToolTip.SetTip(progress, (p.PublishProgress.Percent.Value * 100).ToString("N0") + "%");
									} else {
										ToolTip.SetTip(progress, null);
									}
								});
							};

							return progress;
						}
					}
				}

				if (item is IClip c) {
					return createTextBlock(c.Status.Description());
				}

				return null;
			}, false
		), options: new TemplateColumnOptions<IItem> {
			CanUserSortColumn = true,
			CanUserResizeColumn = true,
			MinWidth = new GridLength(70),
		});
	}

	public void Add(ColumnList<IItem> columns) {
		if (!columns.Contains(Column)) {
			columns.Add(Column);
		}
	}

	public void AddIfVisible(ColumnList<IItem> columns) {
		if (Visible) Add(columns);
	}

	public void Remove(ColumnList<IItem> columns) {
		if (columns.Contains(Column)) {
			columns.Remove(Column);
		}
	}
}

public class ItemTreeTextColumn : IItemTreeColumn {
	public bool Visible { get; set; }
	private TextColumn<IItem, string> Column { get; set; }

	public ItemTreeTextColumn(ItemTreeColumn id, bool visible = true) {
		Visible = visible;

		var name = id.Label();

		// The getter is looked up again on every cell read rather than once. id is captured, so
		// each column keeps its own getter.
		Column = new TextColumn<IItem, string>(name, x => id.Lambda().Invoke(x));
	}

	public void Add(ColumnList<IItem> columns) {
		if (!columns.Contains(Column)) {
			columns.Add(Column);
		}
	}

	public void AddIfVisible(ColumnList<IItem> columns) {
		if (Visible) Add(columns);
	}

	public void Remove(ColumnList<IItem> columns) {
		if (columns.Contains(Column)) {
			columns.Remove(Column);
		}
	}
}
