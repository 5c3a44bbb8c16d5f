/*
 * Provides a horizontal seek slider with a custom look and its own pointer and keyboard handling.
 * The template nests a fill border inside a track border inside a 24-high transparent hit area,
 * and Rx subscriptions on that hit area drive the press, drag and release logic. A press starts a
 * seek and moves Value to the pointer, dragging keeps updating it, and the release ends the seek.
 * While a seek is active, each Value change is reported through SeekValueChanged. The track
 * thickens when the pointer is over it or pressed, and the fill width follows Value. Left and
 * Right keys raise jog events when no seek is active.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Octopus.Colori.Core.Project;
using System;
using System.Reactive.Linq;

namespace Octopus.Colori.UI.Panels
{
    public class SeekBar
        : Avalonia.Controls.Slider
    {
        /// <summary>
        /// All these events carry Value cast to ulong, which drops any fraction.
        /// </summary>
        public event EventHandler<ulong> SeekStarted;
        public event EventHandler<ulong> SeekEnded;
        public event EventHandler<ulong> SeekValueChanged;

        public event EventHandler<ulong> JogForward;
        public event EventHandler<ulong> JogBackward;

        public bool SeekActive { get; private set; }

        /// <summary>
        /// The track is 4 high at rest and 8 while hovered or pressed, while the invisible hit area
        /// stays 24 high so the thin track is easy to hit.
        /// </summary>
        double normalHeight = 4;
        double activeHeight = 8;
        double interactionHeight = 24;

        /// <summary>
        /// Setter only: it sizes the bar and the fill together and skips either one that the
        /// template has not built yet.
        /// </summary>
        double TrackHeight
        {
            set
            {
                if (TrackBar != null)
                {
                    TrackBar.Height = value;
                }
                if (TrackFill != null)
                {
                    TrackFill.Height = value;
                }
            }
        }

        Border TrackFill { get; set; }
        Border TrackBar { get; set; }
        Border InteractionContainer { get; set; }

        public SeekBar()
        {
            Orientation = Orientation.Horizontal;
            // The template replaces the slider's own visuals, and the lambda stores the borders it
            // builds in the properties the handlers below read.
            Template = new FuncControlTemplate<Avalonia.Controls.Slider>((parent, a) =>
            {
                TrackFill = new Border()
                {
                    CornerRadius = new CornerRadius(2),
                    Background = App.Instance.Theme.PlaybackControlsColor.ToAvaloniaBrush(),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Height = normalHeight,
                    Transitions = new()
                    {
                        new DoubleTransition()
                        {
                            // Height changes on the track are animated with the theme's
                            // transition.
                            Property = HeightProperty,
                            Duration = App.Instance.Theme.DefaultTransitionDuration,
                            Easing = App.Instance.Theme.DefaultTransitionEasing,
                        }
                    }
                };

                App.Instance.ThemeChanged += (s, e) => TrackFill.Background = App.Instance.Theme.PlaybackControlsColor.ToAvaloniaBrush();

                TrackBar = new Border()
                {
                    CornerRadius = new CornerRadius(2),
                    Background = App.Instance.Theme.SeekBarBackgroundColor.ToAvaloniaBrush(),
                    VerticalAlignment = VerticalAlignment.Center,
                    Height = normalHeight,
                    Child = TrackFill,
                    Transitions = new()
                    {
                        new DoubleTransition()
                        {
                            Property = HeightProperty,
                            Duration = App.Instance.Theme.DefaultTransitionDuration,
                            Easing = App.Instance.Theme.DefaultTransitionEasing,
                        }
                    }
                };

                App.Instance.ThemeChanged += (s, e) => TrackBar.Background = App.Instance.Theme.SeekBarBackgroundColor.ToAvaloniaBrush();

                var grid = new Grid
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children = { TrackBar }
                };

                // A transparent brush, unlike no brush, makes the whole 24-high strip respond to
                // the pointer.
                InteractionContainer = new Border()
                {
                    Background = Brushes.Transparent,
                    Height = interactionHeight,
                    Child = grid,
                };

                Observable.FromEventPattern<PointerPressedEventArgs>(InteractionContainer, nameof(InteractionContainer.PointerPressed))
                    .Select(z => z.EventArgs)
                    .Subscribe(e =>
                    {
                        // BeginSeek runs before the value is set, so this first jump is already
                        // reported through SeekValueChanged.
                        isPressed = true;
                        BeginSeek();
                        UpdateSliderValue(e);
                        e.Handled = true;
                    });

                Observable.FromEventPattern<PointerReleasedEventArgs>(InteractionContainer, nameof(InteractionContainer.PointerReleased))
                    .Select(z => z.EventArgs)
                    .Subscribe(e =>
                    {
                        isPressed = false;
                        isDragging = false;

                        // Releases only the capture taken in PointerExited.
                        if (isPressedOutside)
                        {
                            e.Pointer.Capture(null);
                        }

                        isPressedOutside = false;

                        // EndSeek reports the final value. The flags are cleared first, so the
                        // track shrinks unless the pointer is still over it.
                        EndSeek();
                        UpdateTrackHeight();
                    });

                Observable.FromEventPattern<PointerEventArgs>(InteractionContainer, nameof(InteractionContainer.PointerMoved))
                    .Select(z => z.EventArgs)
                    .Subscribe(e =>
                    {
                        //If mouse moved while clicking, start dragging
                        if (isPressed)
                        {
                            // Any movement while pressed counts as a drag; there is no distance
                            // threshold.
                            isDragging = true;
                        }

                        //If mouse is dragging, seek this frame
                        if (isDragging)
                        {
                            UpdateSliderValue(e);
                        }
                    });

                Observable.FromEventPattern<PointerEventArgs>(InteractionContainer, nameof(InteractionContainer.PointerEntered))
                    .Select(z => z.EventArgs)
                    .Subscribe(e =>
                    {
                        //Reset outside pressed if mouse is back inside
                        if (isPressedOutside)
                        {
                            // Drops the capture taken on exit. isPressed is left set, so a drag in
                            // progress continues.
                            e.Pointer.Capture(null);
                            isPressedOutside = false;
                        }

                        UpdateTrackHeight();
                    });

                Observable.FromEventPattern<PointerEventArgs>(InteractionContainer, nameof(InteractionContainer.PointerExited))
                    .Select(z => z.EventArgs)
                    .Subscribe(e =>
                    {
                        //Mouse has moved outside while pressed
                        if (isPressed)
                        {
                            isPressedOutside = true;
                            // Capturing keeps move and release events arriving here after the
                            // pointer leaves, so dragging past either end still seeks, clamped to
                            // the range.
                            e.Pointer.Capture(InteractionContainer);
                        }

                        UpdateTrackHeight();
                    });

                // The fill width is recomputed whenever the value, the size or the range changes.
                parent.GetObservable(ValueProperty).Subscribe(v => UpdateTrackFill());
                parent.GetObservable(BoundsProperty).Subscribe(v => UpdateTrackFill());
                parent.GetObservable(MinimumProperty).Subscribe(v => UpdateTrackFill());
                parent.GetObservable(MaximumProperty).Subscribe(v => UpdateTrackFill());

                return InteractionContainer;
            });

            // Value changes made outside a pointer seek, such as code setting Value, raise no
            // SeekValueChanged.
            base.ValueChanged += (sender, e) =>
            {
                if (SeekActive)
                {
                    SeekValueChanged?.Invoke(this, (ulong)Value);
                }
            };
        }

        bool isDragging = false;
        bool isPressed = false;
        bool isPressedOutside = false;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Arrow keys are ignored during a pointer seek. Otherwise Left and Right report the
            // current value.
            if (SeekActive)
            {
                return;
            }

            if (e.Key == Key.Left)
            {
                JogBackward?.Invoke(this, (ulong)Value);
            }
            if (e.Key == Key.Right)
            {
                JogForward?.Invoke(this, (ulong)Value);
            }
        }


        private void UpdateTrackHeight()
        {
            if (InteractionContainer != null)
            {
                // The track stays thick while the pointer is over it, pressed on it, or pressed
                // and dragged outside it.
                TrackHeight = InteractionContainer.IsPointerOver || isPressed || isPressedOutside ? activeHeight : normalHeight;
            }
        }

        private void UpdateTrackFill()
        {
            // Skips when the template has not run, when the width is zero, and when Minimum equals
            // Maximum, which would divide by zero.
            if (TrackFill == null || Bounds.Width == 0 || Maximum == Minimum)
            {
                return;
            }

            // Example: Minimum 100, Maximum 300, Value 150 gives 0.25, so a 400-wide bar gets a
            // 100-wide fill.
            double percent = (Value - Minimum) / (Maximum - Minimum);
            TrackFill.Width = percent * Bounds.Width;
        }

        private void UpdateSliderValue(PointerEventArgs e)
        {
            Point cursorPosition = e.GetPosition(this);

            // Example: width 200, cursor X 50, range 0 to 1000 gives 0.25, so Value becomes 250; X
            // of -10 clamps to 0 and gives Minimum.
            double percentage = cursorPosition.X / Bounds.Width;
            percentage = Math.Clamp(percentage, 0, 1);

            Value = Minimum + percentage * (Maximum - Minimum);
        }

        private void BeginSeek()
        {
            // These guards make SeekStarted and SeekEnded fire once per press, even when called
            // more often.
            if (SeekActive)
            {
                return;
            }

            SeekActive = true;
            SeekStarted?.Invoke(this, (ulong)Value);
        }

        private void EndSeek()
        {
            if (!SeekActive)
            {
                return;
            }

            SeekActive = false;
            SeekEnded?.Invoke(this, (ulong)Value);
        }
    }
}
