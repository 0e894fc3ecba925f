/*
 * Plays a one-shot bounce on any element whose attached Active flag turns true by animating the Y
 * offset of a TranslateTransform installed as its RenderTransform. OnActiveChanged creates one
 * BounceState per element, kept in a private attached property, and forwards each change to
 * Update. Update resets everything when Active is false and otherwise calls TryStart, which
 * retries on a 250 ms timer while the host DockWindow is auto-hidden. A _played flag limits
 * playback to once per activation and is cleared on deactivation and unload, so reloading an
 * active element bounces again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SydaFen.Views
{
    public static class DockBounce
    {
        public static readonly DependencyProperty ActiveProperty = DependencyProperty.RegisterAttached(
            "Active",
            typeof(bool),
            typeof(DockBounce),
            new PropertyMetadata(false, OnActiveChanged));

        private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
            "State",
            typeof(BounceState),
            typeof(DockBounce));

        public static bool GetActive(DependencyObject obj) => (bool)obj.GetValue(ActiveProperty);

        public static void SetActive(DependencyObject obj, bool value) => obj.SetValue(ActiveProperty, value);

        private static void OnActiveChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is not FrameworkElement element)
                return;

            // The state is created on the first change and reused afterwards, so the timer and
            // event handlers are attached only once per element.
            var state = element.GetValue(StateProperty) as BounceState;
            if (state is null)
            {
                state = new BounceState(element);
                element.SetValue(StateProperty, state);
            }
            state.Update();
        }

        private sealed class BounceState
        {
            private readonly FrameworkElement _element;
            private readonly TranslateTransform _shift = new();
            private readonly DispatcherTimer _wait;
            /// <summary>
            /// This is set as soon as a start is accepted, even when system animations are off, so
            /// later Update or Tick calls don't start it again.
            /// </summary>
            private bool _played;

            public BounceState(FrameworkElement element)
            {
                _element = element;
                // Replaces whatever RenderTransform the element already had.
                element.RenderTransform = _shift;
                _wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
                _wait.Tick += (_, _) => TryStart();
                // Update returns early while the element isn't loaded, so activation before load
                // is picked up here.
                element.Loaded += (_, _) => Update();
                element.Unloaded += (_, _) =>
                {
                    _wait.Stop();
                    _shift.BeginAnimation(TranslateTransform.YProperty, null);
                    _played = false;
                };
            }

            public void Update()
            {
                if (!GetActive(_element))
                {
                    _wait.Stop();
                    _played = false;
                    _shift.BeginAnimation(TranslateTransform.YProperty, null);
                    _shift.Y = 0;
                    return;
                }
                if (_played || !_element.IsLoaded)
                    return;
                TryStart();
            }

            private void TryStart()
            {
                if (!GetActive(_element) || !_element.IsLoaded)
                {
                    _wait.Stop();
                    return;
                }
                // The auto-hide strip lies off-screen; wait for the dock to rise.
                if (Window.GetWindow(_element) is DockWindow { IsAutoHidden: true })
                {
                    _wait.Start();
                    return;
                }
                _wait.Stop();
                if (_played)
                    return;
                _played = true;
                // When client-area animation is off, the bounce counts as played but nothing
                // moves.
                if (!SystemParameters.ClientAreaAnimation)
                    return;

                // FillBehavior.Stop drops Y back to its base value of 0 once the 1800 ms timeline
                // ends, instead of holding the last frame.
                var animation = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromMilliseconds(1800),
                    FillBehavior = FillBehavior.Stop,
                };
                void Frame(double value, int ms, IEasingFunction ease) =>
                    animation.KeyFrames.Add(new EasingDoubleKeyFrame(
                        value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));

                Frame(0, 0, new QuadraticEase());
                var attention = DockAttentionLayout.Create(_element.ActualHeight);
                var rise = attention.Rise;
                Frame(-rise, 280, new QuadraticEase { EasingMode = EasingMode.EaseOut });
                Frame(0, 560, new QuadraticEase { EasingMode = EasingMode.EaseIn });
                // Peaks shrink to 55% and 24% of rise. With a rise of 20, the element lifts 20, 11
                // and 4.8 units (negative Y moves up), then rests at 0 from 1520 ms to 1800 ms.
                Frame(-rise * 0.55, 820, new QuadraticEase { EasingMode = EasingMode.EaseOut });
                Frame(0, 1080, new QuadraticEase { EasingMode = EasingMode.EaseIn });
                Frame(-rise * 0.24, 1300, new QuadraticEase { EasingMode = EasingMode.EaseOut });
                Frame(0, 1520, new QuadraticEase { EasingMode = EasingMode.EaseIn });
                Frame(0, 1800, new QuadraticEase());
                _shift.BeginAnimation(TranslateTransform.YProperty, animation);
            }
        }
    }
}
