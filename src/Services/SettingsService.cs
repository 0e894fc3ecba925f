using System.IO;
using System.Text.Json;
using SydaFen.Models;

namespace SydaFen.Services;

/// <summary>
/// Loads and saves <see cref="AppSettings"/> as JSON in %AppData%\FenriNor\settings.json.
/// </summary>
public static class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly object SaveLock = new();

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FenriNor");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A missing file gives the defaults. A corrupt file is kept aside as settings.json.bad and
    /// the defaults are used, so a broken file never stops the start.
    /// </summary>
    public static AppSettings Load(string? path = null)
    {
        path ??= FilePath;
        try
        {
            if (!File.Exists(path)) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Options) ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            try { File.Copy(path, path + ".bad", overwrite: true); } catch { }
            return new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes to a temporary file first and then replaces the settings file, so a failed write
    /// leaves the previous file intact.
    /// </summary>
    public static bool TrySave(AppSettings settings, out string? error, string? path = null)
    {
        path ??= FilePath;
        try
        {
            lock (SaveLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(settings, Options));
                File.Move(temp, path, overwrite: true);
            }
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
