/*
 * Plays a one-time vertical bounce on any element whose Active attached property becomes true.
 * Per-element state is created the first time the flag changes and is kept in a private attached
 * property. While the element's window is a DockWindow reporting IsAutoHidden, a 250 ms timer
 * keeps retrying until it is no longer hidden. Clearing the flag or unloading the element stops
 * the timer and removes the animation, so a later activation bounces again.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SydaFen.Views;

public static class DockBounce
{
    public static readonly DependencyProperty ActiveProperty =
        DependencyProperty.RegisterAttached("Active", typeof(bool), typeof(DockBounce), new PropertyMetadata(false, OnActiveChanged));

    /// <summary>
    /// Kept private so each element gets exactly one BounceState, created in OnActiveChanged.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(BounceState), typeof(DockBounce));

    public static bool GetActive(DependencyObject obj) => (bool)obj.GetValue(ActiveProperty);
    public static void SetActive(DependencyObject obj, bool value) => obj.SetValue(ActiveProperty, value);

    private static void OnActiveChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
    {
        if (obj is not FrameworkElement element) return;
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
        private bool _played;

        public BounceState(FrameworkElement element)
        {
            _element = element;
            // Replaces whatever RenderTransform the element already had with the shift used for
            // the bounce.
            element.RenderTransform = _shift;
            _wait = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _wait.Tick += (_, _) => TryStart();
            // Update returns early while the element is not loaded, so a flag set before loading
            // starts the bounce here instead.
            element.Loaded += (_, _) => Update();
            element.Unloaded += (_, _) =>
            {
                _wait.Stop();
                _shift.BeginAnimation(TranslateTransform.YProperty, null);
                // Resetting this lets a reload that happens while still active play the bounce
                // again through the Loaded handler.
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
                // Removing the animation reverts Y to its base value, and setting that base to 0
                // leaves the element in place.
                _shift.Y = 0;
                return;
            }
            // While the flag stays true, a bounce that has already played is not repeated.
            if (_played || !_element.IsLoaded) return;
            TryStart();
        }

        private void TryStart()
        {
            if (!GetActive(_element) || !_element.IsLoaded)
            {
                _wait.Stop();
                return;
            }
            var host = Window.GetWindow(_element) as DockWindow;
            // A window that is not a DockWindow yields null, which does not match this pattern, so
            // the bounce proceeds.
            if (host is { IsAutoHidden: true })
            {
                _wait.Start();
                return;
            }
            _wait.Stop();
            if (_played) return;
            // The bounce is marked played before checking the system animation setting, so with
            // animations off it is skipped rather than deferred.
            _played = true;
            if (!SystemParameters.ClientAreaAnimation) return;

            // FillBehavior.Stop drops Y back to its base value once the 1800 ms run ends.
            var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1800), FillBehavior = FillBehavior.Stop };
            void Frame(double value, int ms, IEasingFunction ease) =>
                animation.KeyFrames.Add(new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));

            Frame(0, 0, new QuadraticEase());
            var basis = (_element.ActualHeight);
            var rise = DockAttentionLayout.Create(basis).Rise;
            // Three hops of shrinking height follow; negative Y moves up, so a rise of 20 gives
            // peaks of -20, -11 and -4.8 before holding at 0 from 1520 to 1800 ms.
            Frame(-rise, 280, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            Frame(0, 560, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(-rise * 0.55, 820, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            Frame(0, 1080, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(-rise * 0.24, 1300, new QuadraticEase { EasingMode = EasingMode.EaseIn });
            Frame(0, 1520, new QuadraticEase { EasingMode = EasingMode.EaseOut });
            Frame(0, 1800, new QuadraticEase());
            _shift.BeginAnimation(TranslateTransform.YProperty, animation);
        }
    }
}
