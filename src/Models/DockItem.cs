/*
 * Models one dock entry. It is either a special slot named by SpecialKey or an app launched from
 * TargetPath and Arguments. Plain properties are persisted, while runtime state is marked
 * JsonIgnore so it never reaches JSON: icon, running and flashing flags, process id, window
 * handles, window title and the ephemeral flag. FromApp builds an entry from an AppItem, and
 * ClonePersist makes a copy holding only the saved fields.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace SydaFen.Models;

public class DockItem : System.ComponentModel.INotifyPropertyChanged
{
    private ImageSource? _icon;
    private bool _isRunning;
    private bool _isFlashing;

    public bool IsSpecial { get; set; }
    [JsonIgnore] public bool IsEphemeral { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string SpecialKey { get; set; } = string.Empty;

    [JsonIgnore]
    public ImageSource? Icon
    {
        get => _icon;
        set { _icon = value; Raise(); }
    }

    [JsonIgnore]
    public bool IsRunning
    {
        get => _isRunning;
        // This raises PropertyChanged only on a real change, so setting the same state repeatedly
        // notifies no listeners.
        set { if (_isRunning != value) { _isRunning = value; Raise(); } }
    }

    [JsonIgnore]
    public bool IsFlashing
    {
        get => _isFlashing;
        set { if (_isFlashing != value) { _isFlashing = value; Raise(); } }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name ?? string.Empty));

    [JsonIgnore] public uint Pid { get; set; }
    /// <summary>
    /// Each instance gets its own empty list, and ClonePersist leaves the copy's list empty.
    /// </summary>
    [JsonIgnore] public List<nint> Windows { get; set; } = new();
    [JsonIgnore] public string WindowTitle { get; set; } = string.Empty;

    public static DockItem Special(string key, string name) => new()
    {
        IsSpecial = true, SpecialKey = key, Name = name,
    };

    /// <summary>
    /// ImageSource is a reference type, so the new entry points at the same icon object as the
    /// AppItem rather than a new image.
    /// </summary>
    public static DockItem FromApp(AppItem app) => new()
    {
        Name = app.Name, TargetPath = app.TargetPath, Arguments = app.Arguments,
        Icon = app.Icon,
    };

    /// <summary>
    /// IsEphemeral is not copied, so an ephemeral entry comes back looking like an ordinary one.
    /// </summary>
    public DockItem ClonePersist() => new()
    {
        Name = Name, TargetPath = TargetPath, Arguments = Arguments,
        IsSpecial = IsSpecial, SpecialKey = SpecialKey,
    };
}
