using SydaFen.Services.Win32;

namespace SydaFen.Services.Tray;

/// <summary>One shell-forwarded icon (NOTIFYICONDATA).</summary>
internal sealed class HostedTrayIcon
{
    /// <summary>
    /// Key is init-only, while the other members have setters and can change after creation.
    /// </summary>
    public string Key { get; init; } = "";
    /// <summary>
    /// Following NOTIFYICONDATA, an icon is identified by Hwnd plus Uid, or by Guid when one is
    /// supplied.
    /// </summary>
    public nint Hwnd { get; set; }
    public uint Uid { get; set; }
    public Guid Guid { get; set; }
    public uint CallbackMessage { get; set; }
    public string Tip { get; set; } = "";
    public uint Version { get; set; }
    public System.Windows.Media.Imaging.BitmapSource? Image { get; set; }
    public bool ShowTip { get; set; }
    public bool Hidden { get; set; }
    public string ExePath { get; set; } = "";
    public int Pid { get; set; }
    /// <summary>Add order so rapid re-adds (e.g. flash-hide) still sort by newest.</summary>
    public long AddedSeq { get; init; }
    /// <summary>Deadline for host-side tip suppression after a flash-hide.</summary>
    public long FlashUntilMs { get; set; }
    public TrayProtocol.IconFlashTracker Flash { get; } = new();
}
