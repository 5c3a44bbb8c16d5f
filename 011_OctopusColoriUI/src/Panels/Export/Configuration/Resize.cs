/*
 * Provides the export page for resizing, with a drop-down that lists every Resize enum value.
 * Choosing a value stores it in the publish configuration and calls OnResizingChanged. That method
 * keeps the drop-down as the first child and replaces everything after it. The scale-to modes get
 * a width or height slider, and every other mode gets nothing. Slider changes are written back as
 * whole pixel counts.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Octopus.Colori.Core.Publish;
using Octopus.Colori.UI.Commands;

namespace Octopus.Colori.UI.Panels.Export.Configuration;

public class Resize : Page
{
    private IAppSession Session { get; }

    public Resize(IAppSession session) : base("Resize", FontIconGlyph.Resize, "Resizing options", false)
    {
        Session = session;

        Func<DropDown, ContextMenu> dropDownMenu = (dropDown) => {
            var menu = new ContextMenu();

            // Items follow the enum's declared order, with separators after None and after ToHD to
            // group them.
            foreach (Core.Publish.Resize option in System.Enum.GetValues<Core.Publish.Resize>())
            {
                menu.Items.Add(new MenuItem() {
                    Header = option.Label(),
                    IsChecked = session.PublishConfiguration.Resize == option,
                    ToggleType = MenuItemToggleType.Radio,
                    Command = new Lambda(() => {
                        session.PublishConfiguration.Resize = option;
                        dropDown.Value.Text = option.Label();
                        OnResizingChanged();
                    })
                });

                if (option == Core.Publish.Resize.None || option == Core.Publish.Resize.ToHD)
                {
                    menu.Items.Add(new Separator());
                }
            }

            return menu;
        };

        // The drop-down must be the first child, since OnResizingChanged removes every child after
        // index 0.
        Content.Children.Add(new DropDownWithLabel("Resizing", session.PublishConfiguration.Resize.Label(), dropDownMenu));

        OnResizingChanged();
    }

    private void OnResizingChanged()
    {
        // Removes every child except the drop-down. When the drop-down is the only child, the
        // count is zero and nothing is removed.
        Content.Children.RemoveRange(1, Content.Children.Count - 1);

        switch (Session.PublishConfiguration.Resize)
        {
            case Core.Publish.Resize.ScaleToWidth:
            {
                var slider = new SliderWithLabel(Avalonia.Layout.Orientation.Horizontal, SliderStyle.Handle, "Width");

                slider.Slider.Width = Double.NaN;
                slider.Slider.HorizontalAlignment = HorizontalAlignment.Stretch;
                slider.IntegerOnly = true;
                // Width runs from 16 to 8192 pixels with a default of 3840. Height below runs from
                // 16 to 4320 with a default of 2160.
                slider.Slider.Minimum = 16;
                slider.Slider.Maximum = 8192;
                slider.Slider.DefaultValue = 3840;
                // A null stored width shows the default, but the configuration stays null until
                // the slider moves, because the handler is attached afterwards.
                slider.Slider.Value = Session.PublishConfiguration.ResizeWidth ?? slider.Slider.DefaultValue;

                slider.Slider.ValueChanged += (s, e) => {
                    Session.PublishConfiguration.ResizeWidth = (int) slider.Slider.Value;
                };

                Content.Children.Add(slider);

                break;
            }
            case Core.Publish.Resize.ScaleToHeight:
            {
                var slider = new SliderWithLabel(Avalonia.Layout.Orientation.Horizontal, SliderStyle.Handle, "Height");

                slider.Slider.Width = Double.NaN;
                slider.Slider.HorizontalAlignment = HorizontalAlignment.Stretch;
                slider.IntegerOnly = true;
                slider.Slider.Minimum = 16;
                slider.Slider.Maximum = 4320;
                slider.Slider.DefaultValue = 2160;
                slider.Slider.Value = Session.PublishConfiguration.ResizeHeight ?? slider.Slider.DefaultValue;

                slider.Slider.ValueChanged += (s, e) => {
                    Session.PublishConfiguration.ResizeHeight = (int) slider.Slider.Value;
                };

                Content.Children.Add(slider);

                break;
            }
        }
    }
}
