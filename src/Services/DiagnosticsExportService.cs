/*
 * Builds a diagnostics zip on a thread-pool thread, in the given folder or on the desktop, with a
 * timestamped name. The zip holds system.txt, settings.json when the settings can be written,
 * app.log and up to five crash logs. Every entry passes through Redact before it is written. Any
 * exception is turned into a failed ExportResult that carries the message.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using SydaFen.Models;
using SydaFen.Services.Account;

namespace SydaFen.Services;

/// <summary>
/// The support card's diagnostics bundle: system facts, settings, the app log and the latest crash
/// logs in one zip, with personal paths, the user name, e-mail addresses and tokens masked.
/// </summary>
public static class DiagnosticsExportService
{
    public sealed record ExportResult(bool Success, string? OutputZipPath, string Message);

    private static readonly Regex Emails = new(@"[\w.+-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled);
    /// <summary>
    /// Matches JWT-shaped strings (three base64url segments starting with "eyJ") and, through the
    /// lookbehind, only the quoted values of "access_token" and "refresh_token" JSON properties.
    /// </summary>
    private static readonly Regex Tokens = new(@"eyJ[\w-]+\.[\w-]+\.[\w-]+|(?<=""(access_token|refresh_token)""\s*:\s*"")[^""]+", RegexOptions.Compiled);

    /// <param name="outputFolder">Where the zip goes; the desktop when null.</param>
    /// <param name="settings">Current settings, written as the settings file would hold them.</param>
    /// <param name="note">Optional text added to the system facts.</param>
    public static Task<ExportResult> ExportAsync(string? outputFolder, AppSettings? settings, string? note) => Task.Run(() =>
    {
        try
        {
            var folder = outputFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var zipPath = Path.Combine(folder, $"FenriNor-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                Add(zip, "system.txt", $"version {AppUpdateService.CurrentVersion}\nos {Environment.OSVersion}\n" +
                    $"64-bit process {Environment.Is64BitProcess}\nruntime {Environment.Version}\ntime {DateTimeOffset.Now:O}\n{note}");
                // The settings are written through SettingsService to a temporary file, so the zip
                // holds the exact settings-file format. The temporary file is read back and then
                // deleted. If TrySave fails, settings.json is left out.
                var settingsCopy = Path.Combine(Path.GetTempPath(), $"fenrinor-settings-{Guid.NewGuid():N}.json");
                if (settings != null && SettingsService.TrySave(settings, out _, settingsCopy))
                {
                    Add(zip, "settings.json", File.ReadAllText(settingsCopy));
                    File.Delete(settingsCopy);
                }
                // app.log comes first, followed by up to five crash logs: the last five names in
                // descending name order. Files that do not exist are skipped.
                var logs = Directory.Exists(SettingsService.Folder)
                    ? Directory.GetFiles(SettingsService.Folder, "crash-*.log").OrderDescending().Take(5).Prepend(Path.Combine(SettingsService.Folder, "app.log"))
                    : Enumerable.Empty<string>();
                foreach (var log in logs.Where(File.Exists))
                {
                    // FileShare.ReadWrite lets a log be read while the app still has it open for
                    // writing.
                    using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    Add(zip, "logs/" + Path.GetFileName(log), reader.ReadToEnd());
                }
            }
            return new ExportResult(true, zipPath, "脱敏诊断包已导出到：" + zipPath);
        }
        catch (Exception ex)
        {
            return new ExportResult(false, null, "导出诊断包失败：" + ex.Message);
        }
    });

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(Redact(text));
    }

    /// <summary>
    /// The profile path is replaced before the user name, so "C:\Users\&lt;name&gt;\x" becomes
    /// "%USERPROFILE%\x" instead of "C:\Users\&lt;user&gt;\x". User names of two characters or
    /// fewer are not replaced, so short common substrings stay intact.
    /// </summary>
    private static string Redact(string text)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(profile)) text = text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        if (Environment.UserName.Length > 2) text = text.Replace(Environment.UserName, "<user>", StringComparison.OrdinalIgnoreCase);
        text = Emails.Replace(text, m => InviteCodeHelper.MaskEmail(m.Value));
        return Tokens.Replace(text, "<token>");
    }
}
