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

    /// <summary>Starts a snip session (top bar snip button and the snip hotkey).</summary>
    public void StartSnip() => Snip.BeginSnip();
}
