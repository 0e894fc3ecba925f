/*
 * Holds one launchable entry: name, target path and arguments, a fallback icon path, keywords and
 * a source tag. The icon is left out of JSON and raises PropertyChanged on every assignment, so
 * bound views update when an icon is filled in later.
 */
namespace SydaFen.Models;

public class AppItem : System.ComponentModel.INotifyPropertyChanged
{
    private System.Windows.Media.ImageSource? _icon;

    public string Name { get; set; } = string.Empty;
    public string TargetPath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string IconFallbackPath { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.ImageSource? Icon
    {
        get => _icon;
        // This fires even when the same image is assigned again, unlike DockItem's flags, which
        // compare first.
        set { _icon = value; Raise(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name ?? string.Empty));

    public override string ToString() => Name;
}
