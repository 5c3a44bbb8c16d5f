using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaDialogs.Views;
using OpenTK.Mathematics;

namespace Octopus.Colori.UI.Popups;

/// <summary>
/// Uses a more modern style pop up to inform a user something and optionally ask/confirm a user action.
/// </summary>
class Twofold : TwofoldDialog
{
    #region Constructors

    /// <summary>
    /// Creates a popup message that asks the user and confirms their action/response.
    /// </summary>
    /// <param name="text"> Text in question or for the user to respond to. </param>
    /// <param name="title"> Content title. </param>
    /// <param name="width"> Custom width, if null uses default. </param>
    /// <param name="positiveButtonText"> Color of response/confirmation button text. </param>
    /// <param name="positiveButtonBackground"> Color of response/confirmation button background. </param>
    public Twofold(string text, string? title = null, double? width = null, Color4? positiveButtonText = null, Color4? positiveButtonBackground = null)
    {
        // A null width keeps the dialog's default width; only an explicit value overrides it.
        if (width != null)
            Width = (double)width;

        var message = this.FindControl<TextBlock>("DialogMessage")!;

        message.FontFamily = new(App.Instance.Theme.DefaultFont);

        if (title != null)
        {
            var inlines = message.Inlines;
            
            if (inlines is not null)
            {
                var titleText = new Run(title);
                titleText.FontWeight = FontWeight.Bold;
                titleText.FontSize = 19.5;
                inlines.Add(titleText);
            }
            
            // The two line breaks separate title from body, and are only added when a body
            // follows, so a title-only dialog has no trailing blank lines.
            if (!string.IsNullOrEmpty(text))
            {
                message.Inlines?.Add(new LineBreak());
                message.Inlines?.Add(new LineBreak());
            }
        }
        
        // An empty or null text adds no run, so a dialog can show only its title.
        if (!string.IsNullOrEmpty(text))
        {
            var inlines = message.Inlines;
            
            if (inlines is not null)
            {
                var messageRun = new Run(text);
                messageRun.Foreground = App.Instance.Theme.DefaultTextColor.ToAvaloniaBrush();
                messageRun.FontSize = 13.5;

                inlines.Add(messageRun);
            }
        }

        var positiveButton = this.FindControl<Button>("PositiveButton")!;
        var negativeButton = this.FindControl<Button>("NegativeButton")!;

        // Columns are assigned explicitly so the positive button sits in the left column and the
        // negative one in the right.
        Grid.SetColumn(negativeButton, 1);
        Grid.SetColumn(positiveButton, 0);

        if (positiveButtonBackground != null)
            positiveButton.Background = ((Color4)positiveButtonBackground!).ToAvaloniaBrush();
        else
        {
            // With no background given, the positive button takes the platform accent colour, so
            // it follows the user's system setting.
            var defaultAccent = App.Instance.PlatformSettings.GetColorValues().AccentColor1;
            positiveButton.Background = new SolidColorBrush(defaultAccent);
        }

        // The text colour falls back to the theme's positive button text colour when none is
        // passed.
        positiveButton.Foreground = (positiveButtonText ?? App.Instance.Theme.DialogPositiveButtonText).ToAvaloniaBrush();

        // Adds a small gap between the message and the button row.
        this.FindControl<Grid>("PART_GridButtons")!.Margin = new Thickness(0, 4, 0, 0);
    }

    #endregion
}
