using SydaFen.Services.Snip;

namespace SydaFen;

/// <summary>[snip] Screenshots: snip overlay, pins, history.</summary>
public partial class App
{
    /// <summary>Snip sessions, pinned images and the snip history.</summary>
    public SnipManager Snip { get; private set; } = null!;

    partial void InitSnip()
    {
        Snip = new SnipManager();
    }

    partial void WireSnipHotkeys()
    {
        if (_hotkeys is null) return;
        _hotkeys.SnipRequested += StartSnip;
        // During a snip the pin key pins the selection; otherwise it pins what the clipboard holds.
        _hotkeys.PinRequested += () =>
        {
            if (Snip.IsSnipping) Snip.PinCurrentSnip();
            else Snip.PinFromClipboard();
        };
    }

    /// <summary>Starts a snip session (top bar snip button and the snip hotkey).</summary>
    public void StartSnip() => Snip.BeginSnip();
}
