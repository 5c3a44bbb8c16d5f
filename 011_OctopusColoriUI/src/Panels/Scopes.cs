/*
 * Shows one of a monitor's scopes as an image in a sidebar. The scope does its work on the GPU,
 * and each Updated event copies its output into a WriteableBitmap that the Image paints with
 * additive blending. Assigning Scope moves the event subscriptions to the new scope, replaces the
 * bitmap when the dimensions differ, and passes on the old scope's enabled state. The panel's open
 * and closed states switch the scope on and off. Two range labels slide in on hover when the scope
 * supplies them, and the background follows the monitor's zoom mode.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Octopus.Colori.UI.OpenGL;
using Octopus.Colori.UI.OpenGL.Visualisation;
using System;
using System.Collections.Generic;
using System.Linq;
using Image = Avalonia.Controls.Image;

namespace Octopus.Colori.UI.Panels
{
    public class Scopes : PanelSidebar
    {
        /// <summary>
        /// Backing field for Scope. The setter calls OnScopeChanged only when the reference
        /// changes, so assigning the same scope again does nothing.
        /// </summary>
        private IScope scope;
        public IScope Scope
        {
            get => scope;
            set
            {
                if (scope != value)
                {
                    IScope oldScope = scope;
                    scope = value;
                    OnScopeChanged(oldScope, scope);
                }
            }
        }
        private Image Image { get; set; }
        private DockPanel LabelsContainer { get; set; }
        /// <summary>
        /// Index 0 is docked to the top and shows the upper range text; index 1 is docked to the
        /// bottom.
        /// </summary>
        private TextBlock[] RangeLabels { get; set; }

        public Scopes(Monitor monitor)
        {
            this.Padding = new Thickness(6);
            this.Width = 200;
            // The background is black in FitSpace zoom mode and the theme's scopes background in
            // any other mode.
            this.Background = App.Instance.Session.MonitorZoomState.Mode != ZoomMode.FitSpace ? App.Instance.Theme.ScopesBackground.ToAvaloniaBrush() : Brushes.Black;
            App.Instance.Session.MonitorZoomState.Changed += OnMonitorZoomStateChanged;

            // The container starts collapsed at MaxWidth 0, and the transitions animate width and
            // opacity when hover changes them. LastChildFill is false so the bottom label stays
            // docked at the bottom instead of filling the space.
            LabelsContainer = new()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                LastChildFill = false,
                MaxWidth = 0,
                Transitions = new Transitions()
                {
                    new DoubleTransition()
                    {
                        Property = Control.MaxWidthProperty,
                        Duration = App.Instance.Theme.DefaultTransitionDuration,
                        Easing = App.Instance.Theme.DefaultTransitionEasing
                    },
                    new DoubleTransition()
                    {
                        Property = Control.OpacityProperty,
                        Duration = App.Instance.Theme.DefaultTransitionDuration,
                        Easing = App.Instance.Theme.DefaultTransitionEasing
                    },
                }
            };

            RangeLabels = [
                new TextBlock() {
                    Margin = new Thickness(0, -2, 0, 0),
                    FontSize = 8,
                    FontWeight = FontWeight.Bold,
                    Padding = new Thickness(0,0,4,0),
                    Foreground = App.Instance.Theme.ScopesLabelColor.ToAvaloniaBrush(),
                    HorizontalAlignment = HorizontalAlignment.Right
                },
                new TextBlock() {
                    Margin = new Thickness(0, 0, 0, -2),
                    FontSize = 8,
                    FontWeight = FontWeight.Bold,
                    Padding = new Thickness(0,0,4,0),
                    Foreground = App.Instance.Theme.ScopesLabelColor.ToAvaloniaBrush(),
                    HorizontalAlignment = HorizontalAlignment.Right
                }
            ];
            DockPanel.SetDock(RangeLabels[0], Dock.Top);
            DockPanel.SetDock(RangeLabels[1], Dock.Bottom);
            LabelsContainer.Children.AddRange(RangeLabels);

            // Plus blending adds the scope's pixel values onto whatever is drawn beneath the
            // image.
            Image = new Image()
            {
                BlendMode = BitmapBlendingMode.Plus
            };
            Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(Image, BitmapInterpolationMode.MediumQuality);
            // The first scope of the monitor is the default. The bitmap is sized to its
            // Dimensions, so the OnScopeChanged call from the assignment below finds the sizes
            // equal and keeps this bitmap.
            IScope scope = monitor.Visualisations.Scopes[0];
            Image.Source = new WriteableBitmap(
                new PixelSize(scope.Dimensions.X, scope.Dimensions.Y),
                new Vector(96, 96),
                PixelFormat.Rgba8888);
            // Uniform keeps the scope's aspect ratio, and Fill stretches it to the panel.
            Image.Stretch = scope.LockedAspectRatio ? Stretch.Uniform : Stretch.Fill;

            Grid grid = new Grid();
            // The Auto column takes the label width, which is 0 while collapsed, and the star
            // column gives the rest to the image.
            grid.ColumnDefinitions = new ColumnDefinitions("Auto, *");
            grid.Children.Add(LabelsContainer);
            Grid.SetColumn(LabelsContainer, 0);
            grid.Children.Add(Image);
            Grid.SetColumn(Image, 1);

            this.Child = grid;

            // There is no previous scope, so oldScopeEnabled is false and this scope stays
            // disabled until the panel's state becomes Open.
            Scope = scope;
            StateChanged += (s, e) =>
            {
                // Only Open and Closed change Enabled; any other state leaves the scope as it is.
                switch (State)
                {
                    case State.Open:
                        Scope.Enabled = true;
                        break;
                    case State.Closed:
                        Scope.Enabled = false;
                        break;
                }
            };
        }

        private void OnMonitorZoomStateChanged(object? sender, ZoomStateChange[] e)
        {
            // The event can carry several changes, and only a change of Mode alters the
            // background.
            if (e.Contains(ZoomStateChange.Mode))
            {
                this.Background = App.Instance.Session.MonitorZoomState.Mode != ZoomMode.FitSpace ?
                    App.Instance.Theme.ScopesBackground.ToAvaloniaBrush() :
                    Brushes.Black;
            }
        }

        protected override void OnPointerEntered(PointerEventArgs e)
        {
            base.OnPointerEntered(e);
            // The labels open only when both have text. The width is the wider label plus its
            // horizontal padding, so label widths of 20 and 30 with padding 0 and 4 give a
            // MaxWidth of 34.
            if (RangeLabels[0].Text != string.Empty && RangeLabels[1].Text != string.Empty)
            {
                LabelsContainer.MaxWidth = Math.Max(
                    Text.Measure(RangeLabels[0]).Width + RangeLabels[0].Padding.Left + RangeLabels[0].Padding.Right,
                    Text.Measure(RangeLabels[1]).Width + RangeLabels[1].Padding.Left + RangeLabels[1].Padding.Right);
                LabelsContainer.Opacity = 1;
            }
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Setting MaxWidth and Opacity to 0 starts the collapse animation.
            LabelsContainer.MaxWidth = 0;
            LabelsContainer.Opacity = 0;
        }

        private void OnScopeChanged(IScope? oldScope, IScope newScope)
        {
            // This is read before the old scope is disabled below, so the new scope inherits
            // whether it was running.
            bool oldScopeEnabled = oldScope?.Enabled ?? false;
            if (oldScope is not null)
            {
                // Unsubscribing stops the old scope from writing into the bitmap or replacing the
                // label text.
                oldScope.Updated -= OnScopeUpdated;
                oldScope.RangeLabelsUpdated -= OnScopeRangeUpdated;
                oldScope.Enabled = false;
            }

            newScope.Updated += OnScopeUpdated;
            newScope.RangeLabelsUpdated += OnScopeRangeUpdated;

            Image.Stretch = newScope.LockedAspectRatio ? Stretch.Uniform : Stretch.Fill;
            
            UpdateRangeLabels();

            if (Image.Source is WriteableBitmap writeableBitmap)
            {
                // The bitmap is replaced only when the dimensions differ, for example going from
                // 256×256 to 512×256. Scopes of equal size reuse it.
                if (writeableBitmap.PixelSize.Width != newScope.Dimensions.X || writeableBitmap.PixelSize.Height != newScope.Dimensions.Y)
                {
                    // Create new WriteableBitmap with the updated size
                    writeableBitmap.Dispose();
                    Image.Source = new WriteableBitmap(
                        new PixelSize(newScope.Dimensions.X, newScope.Dimensions.Y),
                        new Vector(96, 96),
                        PixelFormat.Rgba8888,
                        AlphaFormat.Unpremul);
                }
            }

            // Enabled last: enabling processes the current frame at once, into the bitmap sized
            // for the new scope.
            newScope.Enabled = oldScopeEnabled;
        }

        private void OnScopeRangeUpdated(object? sender, EventArgs e)
        {
            UpdateRangeLabels();
        }

        private void UpdateRangeLabels()
        {
            // Labels are used only when the scope gives exactly two. Any other count, or null,
            // clears both labels and collapses the container.
            if (Scope.RangeLabels is not null && Scope.RangeLabels.Length == 2)
            {
                RangeLabels[0].Text = Scope.RangeLabels[0];
                RangeLabels[1].Text = Scope.RangeLabels[1];
            }
            else
            {
                RangeLabels[0].Text = string.Empty;
                RangeLabels[1].Text = string.Empty;
                LabelsContainer.MaxWidth = 0;
                LabelsContainer.Opacity = 0;
            }
        }

        private void OnScopeUpdated(object? sender, GPU.Compute.IQueue queue)
        {
            // The sender is the scope that raised Updated, and its Output is the GPU image to
            // copy.
            IScope scope = sender as IScope;
            if (Image.Source is WriteableBitmap bitmap)
            {
                // Locking gives a writable pixel pointer and a row stride, and ReadImage copies
                // the GPU output straight into the bitmap memory using that stride. The lock is
                // released before the redraw is requested.
                using (ILockedFramebuffer framebuffer = bitmap.Lock())
                {
                    queue.ReadImage(
                        scope.Output,
                        framebuffer.Address,
                        (uint)framebuffer.RowBytes
                    );
                }
                // The bitmap's pixels changed in place, so the image must be told to paint again.
                Image.InvalidateVisual();
            }
        }
    }
}
