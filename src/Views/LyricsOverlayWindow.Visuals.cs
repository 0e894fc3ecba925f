/*
 * Animates the turntable: the disc spins while music plays, the tonearm swings onto or off the
 * record, and on a track change the disc drops away and returns with a new label.
 * UpdatePlaybackVisuals alone decides whether the disc is engaged, combining window, session,
 * playback and exchange state, and SetSpin and the tonearm follow from it. RefreshDisc chooses
 * between an immediate label swap and the BeginDiscExchange storyboard, while StopDiscExchange
 * cancels that storyboard, commits any pending label and resets the disc. _visualVersion lets a
 * finished storyboard tell whether it was superseded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using SydaFen.Services.Appearance;

namespace SydaFen.Views;

public sealed partial class LyricsOverlayWindow
{
    /// <summary>
    /// Mirrors whether the spin animation is attached, so SetSpin can ignore repeated calls.
    /// </summary>
    private bool _spinning;
    /// <summary>
    /// True while an exchange storyboard owns the disc; UpdatePlaybackVisuals lifts the needle and
    /// stops the spin while it is set.
    /// </summary>
    private bool _changingDisc;
    private bool _closed;
    private bool _sessionLocked;
    /// <summary>
    /// Null means unknown; BuildUI sets it so the next UpdatePlaybackVisuals always animates the
    /// new tonearm.
    /// </summary>
    private bool? _needleEngaged;
    /// <summary>
    /// Last identity and cover RefreshDisc saw; comparing against them decides whether anything
    /// changed.
    /// </summary>
    private string? _trackIdentity;
    private System.Windows.Media.Imaging.BitmapSource? _discCoverArt;
    /// <summary>
    /// Incremented by every StopDiscExchange; a storyboard's Completed handler acts only while the
    /// version it captured is still current.
    /// </summary>
    private int _visualVersion;
    /// <summary>
    /// One full revolution every 8.1 seconds.
    /// </summary>
    private static readonly System.TimeSpan SpinPeriod = System.TimeSpan.FromSeconds(8.1);

    // MARK: Turntable animation (disc spin + tonearm tracking)

    private void ConfigureDisc(Grid disc, RotateTransform rotation)
    {
        // Makes this disc the target of the spin and exchange animations. The transform order
        // matters: rotate about the centre, then scale about the centre, then translate, so the
        // exchange can shrink and move the disc without disturbing its spin angle.
        _activeDisc = disc;
        _activeRotation = rotation;
        _discScale = new ScaleTransform(1, 1, disc.Width / 2, disc.Height / 2);
        _discTravel = new TranslateTransform();
        var group = new TransformGroup();
        group.Children.Add(rotation);
        group.Children.Add(_discScale);
        group.Children.Add(_discTravel);
        disc.RenderTransform = group;
        disc.Cursor = System.Windows.Input.Cursors.Hand;
        disc.ToolTip = "点击光盘播放 / 暂停";
        // Marking the press handled keeps the window from starting a drag, and play or pause is
        // chosen from the state at click time.
        disc.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            _ = _service.ControlAsync(_service.IsPlaying ? "pause" : "play");
        };
    }

    /// <summary>
    /// Starts or stops the endless rotation on _activeRotation; a call matching the current state
    /// does nothing.
    /// </summary>
    private void SetSpin(bool playing)
    {
        if (_spinning == playing)
        {
            return;
        }
        _spinning = playing;

        // WPF models the animation layer separately from the RotateTransform's
        // base value. Snapshot the current displayed angle before removing the
        // layer; otherwise the disc visibly resets to zero when toggling it.
        var currentAngle = _activeRotation.Angle % 360;
        _activeRotation.BeginAnimation(RotateTransform.AngleProperty, null);
        _activeRotation.Angle = currentAngle;

        if (playing)
        {
            // Each loop runs from the snapshot angle through one more turn: resuming at 200
            // degrees animates 200 to 560 and repeats, so the disc continues from where it
            // stopped.
            var spin = new DoubleAnimation(currentAngle, currentAngle + 360, SpinPeriod)
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
            };
            // 15 frames per second is enough for a slow rotation and limits rendering work.
            System.Windows.Media.Animation.Timeline.SetDesiredFrameRate(spin, 15);
            _activeRotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }

    private void OnSessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        // SessionSwitch is raised off the UI thread: record the lock state and
        // let the dispatcher update the visuals.
        if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock)
        {
            _sessionLocked = true;
        }
        else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock)
        {
            _sessionLocked = false;
        }
        // Scheduled for every reason, including ones that leave the flag unchanged;
        // UpdatePlaybackVisuals re-evaluates all conditions anyway.
        Dispatcher.BeginInvoke(UpdatePlaybackVisuals);
    }

    /// <summary>
    /// Recomputes whether the disc should be engaged and applies it. The spin follows at once; the
    /// tonearm animates only when the engaged state changes, swinging over 220 ms between 0 (on the
    /// record) and -24 degrees (lifted), so repeated Refresh calls do not restart it.
    /// </summary>
    private void UpdatePlaybackVisuals()
    {
        var engaged = !_closed
                      && !_sessionLocked
                      && IsVisible
                      && _service.IsPlaying
                      && !_changingDisc;
        SetSpin(engaged);
        if (_needleEngaged != engaged)
        {
            _needleEngaged = engaged;
            // Preset 1 uses the turntable's tonearm, every other value the capsule's.
            var tonearm = _currentStyle == 1 ? _tTonearmRotate : _cTonearmRotate;
            var animation = new DoubleAnimation(engaged ? 0 : -24,
                TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            tonearm.BeginAnimation(RotateTransform.AngleProperty, animation);
        }
    }

    /// <summary>
    /// Cancels a running exchange and returns the disc to rest. The version bump disarms the old
    /// Completed handler, Remove drops the storyboard's animated values, and a pending replacement
    /// label is written as the label's base Fill so the track or cover change is not lost. With no
    /// exchange running, each step only resets values.
    /// </summary>
    private void StopDiscExchange()
    {
        _visualVersion++;
        _discExchange?.Remove(this);
        _discExchange = null;
        // Placeholder visibility follows _discCoverArt, which RefreshDisc updates before any label
        // change.
        if (_replacementLabel is not null && _discLabel is not null)
        {
            _discLabel.Fill = _replacementLabel;
            if (_discPlaceholder is not null)
            {
                _discPlaceholder.Visibility = _discCoverArt is null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        _replacementLabel = null;
        _changingDisc = false;
        if (_discTravel is not null)
        {
            _discTravel.Y = 0;
        }
        if (_discScale is not null)
        {
            _discScale.ScaleX = _discScale.ScaleY = 1;
        }
        if (_activeDisc is not null)
        {
            _activeDisc.Opacity = 1;
        }
    }

    /// <summary>
    /// Cover art fills the round label, cropped to keep its aspect ratio and centred.
    /// </summary>
    private static Brush MakeCoverBrush(
        System.Windows.Media.Imaging.BitmapSource cover) => new ImageBrush(cover)
    {
        Stretch = Stretch.UniformToFill,
        AlignmentX = System.Windows.Media.AlignmentX.Center,
        AlignmentY = System.Windows.Media.AlignmentY.Center
    };

    /// <summary>
    /// Repeatable gradient for a track without cover: a 32-bit FNV-1a hash over the identity's
    /// UTF-16 characters picks a muted colour that blends into the accent colour at 45 degrees.
    /// Each channel adds at most 111 (mask 0x6F) to its base, so red stays within 58..169, green
    /// 64..175 and blue 86..197, and equal identities always give equal colours.
    /// </summary>
    private static Brush MakeFallbackLabelBrush(string key)
    {
        var hash = 0x811C9DC5u;
        foreach (var c in key)
        {
            hash = unchecked((hash ^ c) * 16777619);
        }
        var primary = Color.FromRgb((byte)(58 + (hash & 0x6F)),
            (byte)(64 + ((hash >> 8) & 0x6F)), (byte)(86 + ((hash >> 16) & 0x6F)));
        var brush = new LinearGradientBrush(primary, ThemeService.Accent, 45);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Updates the label when the track or its cover changes. A change between two non-empty
    /// identities, with the window visible and client-area animation on, plays the exchange; a
    /// first track, a track ending, or a cover arriving later for the same track is applied
    /// directly or handed to the running exchange.
    /// </summary>
    private void RefreshDisc()
    {
        // The track identity combines source, title, artist and album.
        var identity = string.IsNullOrEmpty(_service.Source)
            ? "" : string.Join('\x1F', _service.Source, _service.Title, _service.Artist, _service.Album);
        // Cover arrival completes the same identity (slow remote fetch should
        // not require a track change before the label updates).
        var cover = _service.CoverArt;
        // Covers are compared by reference, so any new BitmapSource instance counts as a change.
        var trackChanged = identity != _trackIdentity;
        var coverChanged = cover != _discCoverArt;
        if (!trackChanged && !coverChanged)
        {
            return;
        }

        // Both identities must be non-empty: going from nothing to a track or from a track to
        // nothing only swaps the label.
        var shouldExchangeDisc = trackChanged
                                 && !string.IsNullOrEmpty(identity)
                                 && !string.IsNullOrEmpty(_trackIdentity);
        // State is recorded before the null check, so a missing disc does not make the same change
        // replay on a later call.
        _trackIdentity = identity;
        _discCoverArt = cover;
        if (_discLabel is null || _activeDisc is null)
        {
            return;
        }

        var nextLabel = cover is not null
            ? MakeCoverBrush(cover) : MakeFallbackLabelBrush(identity);
        if (!trackChanged)
        {
            // Late cover arrival for the current track. If an exchange owns
            // the label, retarget it without adding a flash.
            if (_changingDisc)
            {
                // StopDiscExchange writes _replacementLabel once the exchange ends, so the late
                // cover replaces the brush the storyboard was going to show, without a second
                // animation.
                _replacementLabel = nextLabel;
            }
            else
            {
                _discLabel.Fill = nextLabel;
                if (_discPlaceholder is not null)
                {
                    _discPlaceholder.Visibility = cover is null
                        ? Visibility.Visible : Visibility.Collapsed;
                }
            }
            return;
        }

        // Any older exchange is cancelled first, committing its label, before deciding how to show
        // the new one.
        StopDiscExchange();
        // Direct swap when no exchange is warranted, the window is hidden or the system has
        // client-area animation turned off.
        if (!shouldExchangeDisc || !IsVisible
            || !SystemParameters.ClientAreaAnimation)
        {
            _discLabel.Fill = nextLabel;
            if (_discPlaceholder is not null)
            {
                _discPlaceholder.Visibility = cover is null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            return;
        }

        BeginDiscExchange(nextLabel);
    }

    /// <summary>
    /// Plays the 760 ms swap: from 180 to 380 ms the disc rises by 24% of its width while shrinking
    /// to 84% and fading out, jumps to the same distance below, and returns to rest by 720 ms; the
    /// label Fill switches at 390 ms while the disc is invisible. The 148-unit disc travels 35.52
    /// units. When closed, hidden or without client-area animation the label is set at once.
    /// </summary>
    private void BeginDiscExchange(Brush label)
    {
        if (_activeDisc is null || _discLabel is null)
        {
            return;
        }
        StopDiscExchange();
        if (_closed || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            _discLabel.Fill = label;
            UpdatePlaybackVisuals();
            return;
        }

        _replacementLabel = label;
        // Setting this before UpdatePlaybackVisuals lifts the needle and stops the spin for the
        // length of the exchange.
        _changingDisc = true;
        UpdatePlaybackVisuals();
        // Captured after StopDiscExchange's increment, so only a later cancellation makes it
        // stale.
        var version = _visualVersion;
        var board = new Storyboard();
        var travel = _activeDisc.Width * 0.24;
        AddDouble(_discTravel!, TranslateTransform.YProperty,
        (0, 0), (180, 0), (380, -travel), (400, travel), (720, 0), (760, 0));
        AddDouble(_discScale!, ScaleTransform.ScaleXProperty,
        (0, 1), (180, 1), (380, .84), (400, .84), (720, 1), (760, 1));
        AddDouble(_discScale!, ScaleTransform.ScaleYProperty,
        (0, 1), (180, 1), (380, .84), (400, .84), (720, 1), (760, 1));
        AddDouble(_activeDisc, OpacityProperty,
        (0, 1), (180, 1), (380, 0), (400, 0), (720, 1), (760, 1));
        var swap = new ObjectAnimationUsingKeyFrames();
        swap.KeyFrames.Add(new DiscreteObjectKeyFrame(label,
            System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(390))));
        Storyboard.SetTarget(swap, _discLabel);
        Storyboard.SetTargetProperty(swap, new PropertyPath(Shape.FillProperty));
        board.Children.Add(swap);

        void AddDouble(System.Windows.DependencyObject target,
            System.Windows.DependencyProperty property, params (int Time, double Value)[] frames)
        {
            var animation = new DoubleAnimationUsingKeyFrames();
            foreach (var (time, value) in frames)
            {
                animation.KeyFrames.Add(new EasingDoubleKeyFrame(value,
                    System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(time)),
                    new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }));
            }
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            board.Children.Add(animation);
        }
        // On completion the label is first written as a base value, since removing the storyboard
        // would otherwise take the animated Fill with it; if a late cover retargeted
        // _replacementLabel, StopDiscExchange then writes that over it. Finally the needle and
        // spin re-engage.
        board.Completed += (_, _) =>
        {
            if (version != _visualVersion || _closed)
            {
                return;
            }
            _discLabel.Fill = label;
            if (_discPlaceholder is not null)
            {
                _discPlaceholder.Visibility = _discCoverArt is null
                    ? Visibility.Visible : Visibility.Collapsed;
            }
            StopDiscExchange();
            UpdatePlaybackVisuals();
        };
        _discExchange = board;
        // Begun as controllable on the window so StopDiscExchange can Remove it later.
        board.Begin(this, true);
    }
}
