/*
 * Shows the correction effects of the clip selected in the playback header as tabs, and keeps
 * those tabs in step with that clip's correction state. OnLoaded adds a Scopes sidebar and
 * subscribes to the host window's project events. OnOpened follows the header's playback source,
 * and assigning Target rebuilds every tab and moves the correction-state subscription to the new
 * clip. Later correction changes add, toggle, remove or reorder single tabs, and only a reset or
 * full paste rebuilds them all. Several handlers pick the how-to prompt the same way: no project
 * items shows import, no target shows browse, otherwise the prompt is hidden.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Octopus.Colori.Core.Project;
using Octopus.Colori.Correction;
using Octopus.Colori.UI.Commands;
using Octopus.Colori.UI.OpenGL;
using Octopus.Colori.UI.OpenGL.Visualisation;
using Octopus.Colori.UI.Panels.Effects;
using Octopus.Colori.UI.Windows;
using System;
using System.Linq;

namespace Octopus.Colori.UI.Panels;

/// <summary>
/// Panel with which to alter the color of media displayed to the user.
/// </summary>
public class Color : Panel
{
    #region Properties

    /// <summary>
    /// The current target.
    /// </summary>
    public IImageClip? Target { get => target; private set { if (target != value) { var old = target; target = value; OnTargetChanged(old, target); } } }
    /// <summary>
    /// Looked up by name in OnLoaded, and holds one tab per effect of the target; tabs are later
    /// found again by effect through TabItemForEffect and TabHeaderForEffect.
    /// </summary>
    EffectsContainer? EffectsContainer { get; set; }
    #endregion

    #region Fields

    /// <summary>
    /// The Target setter calls OnTargetChanged only when the reference differs, so assigning the
    /// same clip again does not rebuild the tabs.
    /// </summary>
    IImageClip? target;

    /// <summary>
    /// Kept so that OnUnloaded unsubscribes from the same window that OnLoaded subscribed to.
    /// </summary>
    ProjectWindow? hostWindow;

    /// <summary>
    /// Invoked when the target changes.
    /// </summary>
    public EventHandler<IImageClip?>? TargetChanged;

    #endregion

    #region Constructors

    /// <summary>
    /// Creates an instance of the <see cref="Color"/> panel class.
    /// </summary>
    public Color()
    {
        Title = "Color";
        Icon = FontIconGlyph.Color;
    }

    #endregion

    #region Events

    /// <inheritdoc/>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        EffectsContainer = this.FindControlByName<EffectsContainer>("ColorEffects");

        // The sidebar and the project hooks are set up only inside a ProjectWindow that has a
        // Monitor; otherwise hostWindow stays null and the import prompt is shown below.
        if (VisualRoot is ProjectWindow window && window.Monitor is Monitor monitor)
        {
            if (Contents?.Child is Grid contents)
            {
                // A new Scopes sidebar is created on every load and placed in column 1 of the
                // contents grid, beside the effects.
                PanelSidebar = new Scopes(monitor);
                Grid.SetColumn(PanelSidebar, 1);
                contents.Children.Add(PanelSidebar);

                EffectsContainer.ScopesButton.Click += OnScopesButtonClick;

                PanelSidebar.StateChanged += OnSidebarStateChanged;
                // Animates ColumnSpacing, which OnSidebarStateChanged switches between
                // SidebarSpacing and 0, so the gap eases in and out as the sidebar opens and
                // closes.
                contents.Transitions = new()
                {
                    new DoubleTransition
                    {
                        Property = Grid.ColumnSpacingProperty,
                        Duration = App.Instance.Theme.PanelTransitionDuration,
                        Easing = App.Instance.Theme.PanelTransitionEasing
                    }
                };
            }

            window.ProjectOpened += OnProjectOpened;
            window.ProjectClosed += OnProjectClosed;
            hostWindow = window;
        }

        // Takes up a project that is already open; otherwise starts by asking to import.
        if (hostWindow?.Project is Core.Project.File project)
            OnProjectOpened(project);
        else
            ShowHowToImport(null);
    }

    /// <inheritdoc/>
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Removing the sidebar matters because OnLoaded adds a fresh one each time; without this a
        // reload would leave the old sidebar in the grid.
        if (PanelSidebar is not null && Contents?.Child is Grid contents && contents.Children.Contains(PanelSidebar))
            contents.Children.Remove(PanelSidebar);

        if (EffectsContainer is not null)
            EffectsContainer.ScopesButton.Click -= OnScopesButtonClick;

        if (hostWindow is not null)
        {
            hostWindow.ProjectOpened -= OnProjectOpened;
            hostWindow.ProjectClosed -= OnProjectClosed;
            // The project may still be open when the panel unloads, so its items handler is
            // detached here as well as in OnProjectClosed.
            if (hostWindow.Project is Core.Project.File project)
                project.NestedItemsChanged -= OnProjectItemsChanged;
            hostWindow = null;
        }
    }

    /// <inheritdoc/>
    protected override void OnOpened()
    {
        base.OnOpened();

        // Target follows the header's playback source from the moment the panel opens.
        if (PanelHeader is PlaybackPanelHeader header)
        {
            Target = header.PlaybackSource as IImageClip;
            header.PlaybackSourceChanged += OnPlaybackSourceChanged;
        }
    }

    /// <inheritdoc/>
    protected override void OnClosed()
    {
        base.OnClosed();

        if (PanelHeader is PlaybackPanelHeader header)
            header.PlaybackSourceChanged -= OnPlaybackSourceChanged;
    }

    void OnPlaybackSourceChanged(object? sender, IClip? e)
    {
        // Clips that are not IImageClip become null, which leads to the browse prompt when the
        // project has items.
        Target = e as IImageClip;
    }

    void OnProjectOpened(Core.Project.File project)
    {
        // Subscribed before the checks below, so that later additions or removals update the
        // prompt even when the project opens empty.
        project.NestedItemsChanged += OnProjectItemsChanged;

        if (!project.Items.Any())
        {
            ShowHowToImport();
            return;
        }

        if (Target is null)
        {
            ShowHowToBrowse();
            return;
        }

        HideHowTo();
    }

    void OnProjectClosed(Core.Project.File project)
    {
        project.NestedItemsChanged -= OnProjectItemsChanged;

        // Setting Target to null goes through OnTargetChanged, which clears the tabs and detaches
        // from the old clip's correction state.
        Target = null;

        if (PanelHeader is PlaybackPanelHeader header)
            header.PlaybackSource = null;
    }

    void OnProjectItemsChanged(object? sender, EventArgs e)
    {
        if (sender is Core.Project.File project)
        {
            // When the open panel's target is no longer among the project's items, the header's
            // playback source is cleared.
            if (State == State.Open && Target is not null && !project.Items.Contains(Target))
            {
                if (PanelHeader is PlaybackPanelHeader header)
                    header.PlaybackSource = null;
            }

            if (!project.Items.Any())
            {
                ShowHowToImport(null);
                return;
            }

            if (Target is null)
            {
                ShowHowToBrowse();
                return;
            }

            HideHowTo();
        }
    }

    void OnScopesButtonClick(object? sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on each click, so the radio checks reflect the current sidebar
        // state, scope and waveform mode.
        var menu = new ContextMenu();

        // Off item
        menu.Items.Add(new MenuItem()
        {
            Header = "Off",
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = PanelSidebar?.State == State.Closed,
            Command = new Lambda(() =>
            {
                // The Off item closes the sidebar and switches the button icon to ScopesOff.
                if (PanelSidebar is not null)
                    PanelSidebar.State = State.Closed;

                if (sender is IconButton icon)
                    icon.Icon = FontIconGlyph.ScopesOff;
            }),
        });
        menu.Items.Add(new Separator());

        // Scopes
        var monitor = (VisualRoot as ProjectWindow)!.Monitor as Monitor;

        var scopesSidebar = PanelSidebar as Scopes;
        // Each scope gets one radio item, except a Waveform, which gets two (Waveform and Parade)
        // that share the same scope object and differ only in mode. For example, scopes [waveform,
        // X] give Off, a separator, Waveform, Parade and then X's label.
        foreach (var scope in monitor!.Visualisations.Scopes)
        {
            // Special setup for waveform
            if (scope is Waveform waveform)
            {
                // Waveform
                menu.Items.Add(new MenuItem()
                {
                    Header = "Waveform",
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = waveform.Mode == WaveformMode.Waveform && scope == scopesSidebar!.Scope && PanelSidebar?.State == State.Open,
                    Command = new Lambda(() =>
                    {
                        // Opens the sidebar before choosing the scope, so a choice made while the
                        // scopes are off also shows them.
                        if (PanelSidebar is not null)
                            PanelSidebar.State = State.Open;

                        scopesSidebar!.Scope = scope;
                        // The mode is set on the shared waveform object, so it carries over the
                        // next time this scope is shown.
                        waveform.Mode = WaveformMode.Waveform;

                        if (sender is IconButton icon)
                            icon.Icon = FontIconGlyph.Scopes;
                    }),
                });

                // Parade
                menu.Items.Add(new MenuItem()
                {
                    Header = "Parade",
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = waveform.Mode == WaveformMode.Parade && scope == scopesSidebar!.Scope && PanelSidebar?.State == State.Open,
                    Command = new Lambda(() =>
                    {
                        if (PanelSidebar is not null)
                            PanelSidebar.State = State.Open;

                        scopesSidebar!.Scope = scope;
                        waveform.Mode = WaveformMode.Parade;

                        if (sender is IconButton icon)
                            icon.Icon = FontIconGlyph.Scopes;
                    }),
                });
            }
            else
            {
                // Normal menu setup
                menu.Items.Add(new MenuItem()
                {
                    Header = scope.Label,
                    ToggleType = MenuItemToggleType.Radio,
                    IsChecked = scope == scopesSidebar!.Scope && PanelSidebar?.State == State.Open,
                    Command = new Lambda(() =>
                    {
                        if (PanelSidebar is not null)
                            PanelSidebar.State = State.Open;

                        scopesSidebar!.Scope = scope;

                        if (sender is IconButton icon)
                            icon.Icon = FontIconGlyph.Scopes;
                    }),
                });
            }
        }

        // Opened at the scopes button, which is the button that raised this handler.
        menu.Open(EffectsContainer!.ScopesButton);
    }

    void OnTargetChanged(IImageClip? oldTarget, IImageClip? newTarget)
    {
        // The prompt is chosen only when the panel sits in a ProjectWindow; the tabs are rebuilt
        // either way.
        if (TopLevel.GetTopLevel(this) is ProjectWindow window)
        {
            if (window.Project is null || !window.Project.Items.Any())
            {
                ShowHowToImport();
            }
            else if (newTarget is null)
            {
                ShowHowToBrowse();
            }
            else
            {
                HideHowTo();
            }
        }

        // All tabs are cleared first, so no tab of the previous clip is left behind.
        EffectsContainer!.RemoveAllTabs();

        // The subscription moves from the old clip to the new one, so changes to a clip that is no
        // longer the target do not touch the tabs.
        if (oldTarget is not null)
            oldTarget.CorrectionState.StateChanged -= OnTargetCorrectionChange;

        if (newTarget is not null)
            newTarget.CorrectionState.StateChanged += OnTargetCorrectionChange;

        if (newTarget is not null)
        {
            // Tab order is fixed: Exposure, then Temperature, then the custom effects in list
            // order. The reset and paste case below uses the same order.
            AddEffect(newTarget.CorrectionState.Exposure);
            AddEffect(newTarget.CorrectionState.Temperature);

            foreach (var effect in newTarget.CorrectionState.Effects)
                AddEffect(effect);
        }

        // Raised after the tabs are rebuilt, so listeners see the tabs that match the new target.
        TargetChanged?.Invoke(this, target);
    }

    void OnTargetCorrectionChange(object? sender, IStateChange change)
    {
        switch (change)
        {
            // Adds effects
            case AddEffects add:
            {
                // Each added effect gets a tab, but its prompt is focused only while the panel is
                // open.
                foreach (var effect in add.Effects)
                {
                    var tab = AddEffect(effect);

                    if (State == State.Open)
                    {
                        var control = tab?.Child as Effects.PromptEffect;
                        control?.Focus();
                    }
                }

                break;
            }

            // Effect effects
            case Octopus.Colori.Correction.ToggleEffects toggle:
            {
                foreach (var effect in toggle.Effects)
                {
                    var tabHeader = EffectsContainer?.TabHeaderForEffect(effect);

                    // Required lambda invocation to get the toggle timing right
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // tabHeader is captured before posting; an effect with no tab gives null,
                        // and nothing is toggled for it.
                        tabHeader?.EffectSwitch.Toggle();
                    }, default);
                }

                break;
            }

            // Removes custom effects
            case Octopus.Colori.Correction.RemoveEffects remove:
            {
                // Effects that have no tab are skipped.
                foreach (var effect in remove.Effects)
                {
                    var tab = EffectsContainer?.TabItemForEffect(effect);

                    if (tab is not null)
                        EffectsContainer?.RemoveTab(tab);
                }

                break;
            }

            // Paste effects
            case MergeEffects paste:
            {
                // A merge adds the new tabs first and removes the old ones after.
                foreach (var effect in paste.Add)
                {
                    var tab = AddEffect(effect);

                    if (State == State.Open)
                    {
                        var control = tab?.Child as Effects.PromptEffect;
                        control?.Focus();
                    }
                }

                foreach (var effect in paste.Remove)
                {
                    var tab = EffectsContainer?.TabItemForEffect(effect);

                    if (tab is not null)
                        EffectsContainer?.RemoveTab(tab);
                }

                break;
            }

            // Reorder effect
            case ReorderCustomEffect reorder:
            {
                // Only the moved effect's tab is repositioned, and the other tabs keep their
                // controls.
                EffectsContainer?.ReorderEffectTab(reorder.Effect, reorder.NewPosition);
                break;
            }

            // Everything else like reset, paste full state.
            case ResetState:
            case PasteState:
            {
                // Rebuilds the tabs the same way OnTargetChanged does, since a reset or a full
                // paste can change every effect at once.
                EffectsContainer?.RemoveAllTabs();
                if (Target is not null)
                {
                    AddEffect(Target.CorrectionState.Exposure);
                    AddEffect(Target.CorrectionState.Temperature);

                    foreach (var effect in Target.CorrectionState.Effects)
                        AddEffect(effect);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Creates a tab named after the effect, with an editor built from the effect, the target, the
    /// window's actions, the session and the favorites. It needs a non-null Target and a
    /// ProjectWindow root, and it returns null when EffectsContainer was not found.
    /// </summary>
    TabItem? AddEffect(IEffect effect)
    {
        if (EffectsContainer is not null)
        {
            var prompt = new TabItem
            {
                Header = effect.Name,
                Child = EffectBase.CreateFromCorrection(effect, Target!, (VisualRoot as ProjectWindow)!.Actions, App.Instance.Session, App.Instance.License.Correction.EffectFavorites)
            };
            // Registers the tab under its effect, which is how the toggle, remove and reorder
            // cases find it later.
            EffectsContainer.AddTabForEffect(prompt, effect, Target!);

            return prompt;
        }

        return null;
    }

    void OnSidebarStateChanged(object? sender, State state)
    {
        switch (state)
        {
            case State.Open:
            {
                // Includes SidebarSpacing; see SidebarWidth.
                var width = SidebarWidth(sender);
                if (Contents?.Child is Grid contents)
                    contents.ColumnSpacing = SidebarSpacing;

                var minPanelWidth = (sender as PanelSidebar)?.MinSidebarWidth ?? 0;
                // The minimum width makes room for the default panel, the sidebar's minimum and
                // the gap. For example, with a default width of 400, a sidebar minimum of 200 and
                // spacing 9, MinOpenWidth is 609. An OpenWidth of 500 with a 250-wide sidebar (259
                // with spacing) grows to max(759, 609) = 759.
                MinOpenWidth = App.Instance.Theme.DefaultPanelWidth + minPanelWidth + SidebarSpacing;
                SetOpenWidth(Math.Max(OpenWidth + width, MinOpenWidth));
                break;
            }

            case State.Closed:
            {
                var width = SidebarWidth(sender);
                if (Contents?.Child is Grid contents)
                    contents.ColumnSpacing = 0;

                MinOpenWidth = App.Instance.Theme.DefaultPanelWidth;
                // Closing subtracts the same width. In the example above, 759 - 259 = 500, which
                // is above the minimum of 400, so the width is 500 again.
                SetOpenWidth(Math.Max(OpenWidth - width, MinOpenWidth));
                break;
            }
        }

        // The group re-fits its panels after this panel's width has changed.
        PanelGroup?.FitToContainer();
    }

    /// <inheritdoc/>
    protected override double SidebarSpacing => 9;

    double SidebarWidth(object? sidebar)
    {
        // The sidebar's width plus SidebarSpacing when the contents is a grid, for example 250 + 9
        // = 259. A sender that is not a PanelSidebar counts as width 0.
        var width = (sidebar as PanelSidebar)?.Width ?? 0;
        if (Contents?.Child is Grid)
            width += SidebarSpacing;

        return width;
    }

    void ShowHowToBrowse()
    {
        // The prompt's action opens the Media panel of the top-level ProjectWindow.
        Contents?.ShowHowTo("No valid media selected, browse [Media] to get started.", () =>
        {
            if (TopLevel.GetTopLevel(this) is ProjectWindow top)
                top.MediaPanel.State = State.Open;
        });
    }
    #endregion
}
