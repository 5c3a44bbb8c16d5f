/*
 * Customises a three-button dialog from the dialog library after construction by finding its named
 * message, button and button-row controls. It writes the text as inlines with an optional bold
 * title above. It places the cancel, neutral and OK buttons in grid columns whose order depends on
 * the operating system, and colours the OK button from the platform accent colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using System;
using System.Security.Policy;

namespace Octopus.Colori.UI.Popups;

internal class Threefold : AvaloniaDialogs.Views.ThreefoldDialog
{    
    public Threefold(string text, string? title = null)
    {
        // These null-forgiving lookups expect the base dialog to contain controls with exactly
        // these names; a missing name yields null and fails on first use.
        var dialogMessage = this.FindControl<TextBlock>("DialogMessage")!;
        dialogMessage.FontFamily = new FontFamily(App.Instance.Theme.DefaultFont);

        if (title is not null)
        {
            dialogMessage.Inlines?.Add(new Run(title) { FontWeight = FontWeight.Bold, FontSize = 19.5 });
            dialogMessage.Inlines?.Add(new LineBreak());
            dialogMessage.Inlines?.Add(new LineBreak());
        }

        dialogMessage.Inlines?.Add(new Run(text) { Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush()!, FontSize = 13.5 });
    
        var neutralButton = this.FindControl<Button>("NeutralButton")!;
        var okButton = this.FindControl<Button>("PositiveButton")!;
        var cancelButton = this.FindControl<Button>("NegativeButton")!;

        // Column 1 gets none of the three buttons in either branch; on macOS cancel leads and OK
        // is last, elsewhere OK leads and neutral is last.
        if(OperatingSystem.IsMacOS())
        {
            Grid.SetColumn(cancelButton, 0);
            Grid.SetColumn(neutralButton, 2);
            Grid.SetColumn(okButton, 3);
        }
        else
        {
            Grid.SetColumn(okButton, 0);
            Grid.SetColumn(cancelButton, 2);
            Grid.SetColumn(neutralButton, 3);           
        }

       
        var color = App.Instance.PlatformSettings.GetColorValues().AccentColor1;
        okButton.Background = new SolidColorBrush(color, opacity: 1);
        okButton.Foreground = App.Instance.Theme.DialogPositiveButtonText.ToAvaloniaBrush();

        // Only macOS gives the cancel button theme colours; other platforms keep its default look.
        if (OperatingSystem.IsMacOS())
        {
            cancelButton.Background = App.Instance.Theme.DialogNegativeButtonBackground.ToAvaloniaBrush();
            cancelButton.Foreground = App.Instance.Theme.DialogNegativeButtonText.ToAvaloniaBrush();
        }

        var buttonPanel = this.FindControl<Grid>("PART_GridButtons")!;
        buttonPanel.Margin = new Thickness(0, 4, 0, 0);
    }
}
