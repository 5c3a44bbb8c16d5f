/*
 * Builds an export page's encoder quality controls and keeps them in step with the session's
 * publish configuration. PopulateQualityOptions asks the encoder for one codec's options. Each
 * choice option becomes a radio drop-down and each numeric option becomes an integer slider, with
 * separators between option categories. Every control reads its starting value through
 * LookupCodecQualityOption and writes changes through SetCodecQualityOption. As a result, all
 * values live as strings in the CustomQuality dictionary, keyed by option id.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Octopus.Colori.Core;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels.Export.Configuration;

public abstract class Codec : Page
{
    protected IAppSession Session { get; set; }

    protected Codec(IAppSession session, string title, FontIconGlyph icon, string toolTip = null, bool? iconFilled = null) : base(title, icon, toolTip, iconFilled)
        => Session = session;

    /// <summary>
    /// Appends controls to container in the encoder's option order and adds nothing when the codec
    /// has no options. An option that is neither a choice nor a numeric type gets no control.
    /// </summary>
    protected void PopulateQualityOptions(IMediaEncoder encoder, Core.Codec codec, Avalonia.Controls.Controls container)
    {
        var options = encoder.Options(codec);

        if (!options.Any())
            return;

        string category = null;

        foreach (var option in options)
        {
            // A separator goes before any option whose category differs from the one before it,
            // but never before the first option. For categories A, A, B, the separator lands
            // between the second and third controls.
            if (option.Category != category && option != options.First())
                container.Add(new OptionSeparator());

            category = option.Category;

            switch (option)
            {
                case IMediaEncoderOptionChoice choiceOption:
                {
                    Func<DropDown, ContextMenu> dropDownMenu = (dropDown) => {
                        var menu = new ContextMenu();

                        foreach (var choice in choiceOption.Choices)
                        {
                            // The checked item is the stored choice id, or the default id when
                            // nothing is stored for this option.
                            menu.Items.Add(new MenuItem() {
                                Header = choice.Label,
                                IsChecked = choice.Id == (LookupCodecQualityOption<string>(option.Id) ?? choiceOption.Default.Id),
                                ToggleType = MenuItemToggleType.Radio,
                                Command = new Lambda(() => {
                                    SetCodecQualityOption(option.Id, choice.Id);
                                    // The configuration keeps the choice id while the drop-down
                                    // shows the matching label.
                                    dropDown.Value.Text = choice.Label;
                                })
                            });
                        }

                        return menu;
                    };

                    var currentValueId = LookupCodecQualityOption<string>(option.Id);
                    var currentValueLabel = choiceOption.Default.Label;

                    // Both a missing value and a stored id that matches no current choice fall
                    // back to the default label.
                    if (currentValueId != null)
                    {
                        var currentValueChoice = choiceOption.Choices.FirstOrDefault(c => c.Id == currentValueId);

                        if (currentValueChoice != null)
                        {
                            currentValueLabel = currentValueChoice.Label;
                        }
                    }

                    container.Add(new DropDownWithLabel(option.Label, currentValueLabel, dropDownMenu, option.Description));

                    break;
                }
                case IMediaEncoderOptionNumeric numeric:
                {
                    var slider = new SliderWithLabel(Avalonia.Layout.Orientation.Horizontal, SliderStyle.Handle, numeric.Label, numeric.Description);

                    slider.IntegerOnly = true;

                    slider.Slider.Minimum = numeric.Min;
                    slider.Slider.Maximum = numeric.Max;
                    // A missing or unparsable stored value reads as null, so the slider shows the
                    // default. The value is set before ValueChanged is subscribed, so building the
                    // slider does not write the default into the configuration.
                    slider.Slider.Value = LookupCodecQualityOption<int?>(numeric.Id) ?? numeric.Default;
                    slider.Slider.DefaultValue = numeric.Default;

                    slider.Label.MaxWidth = 100;
                    slider.Label.Width = 100;

                    slider.Slider.Width = Double.NaN;
                    slider.Slider.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
                    slider.Slider.ValueChanged += (s, e) => {
                        // The slider value is a double. The cast drops any fraction, and the
                        // result is stored as its decimal string.
                        SetCodecQualityOption(numeric.Id, (int) e.NewValue);
                    };

                    container.Add(slider);

                    break;
                }
            }
        }
    }

    private void SetCodecQualityOption(string key, string value)
    {
        Session.PublishConfiguration.CustomQuality[key] = value;
    }

    private void SetCodecQualityOption(string key, int value)
    {
        Session.PublishConfiguration.CustomQuality[key] = value.ToString();
    }

    /// <summary>
    /// Returns the stored string as is, or parses it when T is int or int?. A missing key or a
    /// failed parse gives default(T), which is null for string and int?. For a stored "42" with T
    /// as int?, the parsed int 42 is boxed and then unboxed as int?.
    /// </summary>
    private T LookupCodecQualityOption<T>(string key)
    {
        if (Session.PublishConfiguration.CustomQuality.TryGetValue(key, out var value))
        {
            if ((Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T)) == typeof(int))
            {
                if (!int.TryParse(value, out int intValue))
                {
                    return default(T);
                }

                return (T)(object)intValue;
            }
            else
            {
                return (T)(object)value;
            }
        }

        return default(T);
    }
}
