/*
 * A TextBox that drops its own chrome: no corner radius, padding, margin, border or background,
 * with the template's border element also kept transparent while focused, hovered or disabled, so
 * only the text shows. The constructor also replaces the context menu with Undo, Redo, Cut, Copy,
 * Paste and Select All items, whose enabled state is refreshed each time the menu opens.
 * ClearUndoStack discards the edit history while keeping the undo setting as it was.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;

namespace Octopus.Colori.UI;

public class CleanTextBox : TextBox
{
    /// <summary>
    /// Returning TextBox makes Avalonia apply the theme's TextBox template and styles to this
    /// subclass, which the PART_BorderElement selectors below depend on.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    public CleanTextBox()
    {
        CornerRadius    = new CornerRadius(0);
        Padding         = new Thickness(0);
        Margin          = new Thickness(0);
        BorderThickness = new Thickness(0);
        Background      = Brushes.Transparent;
        BorderBrush     = Brushes.Transparent;

        // Added to this control's own Styles, so it reaches only this box's template and sets both
        // brushes transparent in the :focus state.
        var focusStyle = new Style(x => x.OfType<TextBox>().Class(":focus").Template().Name("PART_BorderElement"));
        focusStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        focusStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        Styles.Add(focusStyle);

        var pointerOverStyle = new Style(x => x.OfType<TextBox>().Class(":pointerover").Template().Name("PART_BorderElement"));
        pointerOverStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        pointerOverStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        Styles.Add(pointerOverStyle);

        var disabledStyle = new Style(x => x.OfType<TextBox>().Class(":disabled").Template().Name("PART_BorderElement"));
        disabledStyle.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        disabledStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent));
        Styles.Add(disabledStyle);

        var disabledFontStyle = new Style(x => x.OfType<TextBox>().Class(":disabled"));
        // The disabled text brush is read from the app theme once, when the control is built.
        disabledFontStyle.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, App.Instance.Theme.DefaultDisabledTextColor.ToAvaloniaBrush()));
        Styles.Add(disabledFontStyle);

        var undoItem = new MenuItem { Header = "Undo" };
        // Guarded by CanUndo, so a click with no history does nothing.
        undoItem.Click += (_, __) => { if (CanUndo) Undo(); };
        
        var redoItem = new MenuItem { Header = "Redo" };
        redoItem.Click += (_, __) => { if (CanRedo) Redo(); };
        
        var cutItem = new MenuItem { Header = "Cut" };
        // Cut, Copy and Paste have no guard here; the Opened handler disables these items when the
        // action is not possible.
        cutItem.Click += (_, __) => Cut();
        
        var copyItem = new MenuItem { Header = "Copy" };
        copyItem.Click += (_, __) => Copy();
        
        var pasteItem = new MenuItem { Header = "Paste" };
        pasteItem.Click += (_, __) => Paste();
        
        var selectAllItem = new MenuItem { Header = "Select All" };
        selectAllItem.Click += (_, __) => SelectAll();

        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(undoItem);
        ContextMenu.Items.Add(redoItem);
        ContextMenu.Items.Add(new Separator());
        ContextMenu.Items.Add(cutItem);
        ContextMenu.Items.Add(copyItem);
        ContextMenu.Items.Add(pasteItem);
        ContextMenu.Items.Add(new Separator());
        ContextMenu.Items.Add(selectAllItem);

        // CanUndo, CanCut and similar values change with the text and selection, so they are read
        // each time the menu opens. Select All is never disabled.
        ContextMenu.Opened += (_, __) =>
        {
            undoItem.IsEnabled = CanUndo;
            redoItem.IsEnabled = CanRedo;
            cutItem.IsEnabled = CanCut;
            copyItem.IsEnabled = CanCopy;
            pasteItem.IsEnabled = CanPaste;
        };
    }

    /// <summary>
    /// Turns undo off and then restores the previous setting; the history is cleared by the base
    /// TextBox's response to undo being turned off. If undo was already off, the flag ends
    /// unchanged.
    /// </summary>
    public void ClearUndoStack()
    {
        var current = IsUndoEnabled;
        IsUndoEnabled = false;
        IsUndoEnabled = current;
    }
}
