/*
 * Keeps a per-day counter as a small {"Count":n} JSON file named by date, reading and incrementing
 * it under one shared lock. A missing file reads as zero and success, while an oversized,
 * malformed or unreadable file is a failure. An increment refuses to write after a failed read, so
 * a bad file is not reset to 1, and each successful increment prunes dated files older than
 * MaxKeepDays.
 */
using System;
using System.IO;
using System.Text.Json;

namespace SydaFen.Services;

/// <summary>
/// 每日清理次数独立状态文件：%AppData%\MomiDesk\clean-count-YYYYMMDD.json。
/// 一天一文件；跨日旧文件最多保留 7 天后删除。
/// </summary>
internal static class DailyCleanCountStore
{
    public const int MaxKeepDays = 7;

    public static string BuildJson(int count) => $"{{\"Count\":{count}}}";

    /// <summary>
    /// Returns 0 for empty, malformed, non-numeric, non-positive or out-of-range input, so
    /// {"Count":-3} gives 0.
    /// </summary>
    public static int ParseJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return 0;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("Count", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var count) && count > 0 ? count : 0;
        }
        catch (JsonException) { return 0; }
    }

    private static string PathFor(DateTime day, string? directory)
        => Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MomiDesk"),
            $"clean-count-{day:yyyyMMdd}.json");

    internal static (bool Ok, int Value) TryLoad(DateTime day, string? directory = null)
    {
        lock (Gate)
        {
            try
            {
                var p = PathFor(day, directory);
                if (!File.Exists(p)) return (true, 0);
                // A file over 4096 bytes is treated as corrupt rather than parsed.
                if (new FileInfo(p).Length > 4096) return (false, 0);
                using var document = JsonDocument.Parse(File.ReadAllText(p));
                // Unlike ParseJson, zero is accepted, and a Count that is not an integer makes the
                // load fail.
                return document.RootElement.TryGetProperty("Count", out var value) && value.TryGetInt32(out var count) && count >= 0
                    ? (true, count) : (false, 0);
            }
            catch (Exception ex) { App.Log("(memory) quota unavailable: " + ex.GetType().Name); return (false, 0); }
        }
    }

    /// <summary>
    /// Hides failure, since a bad file reads as 0.
    /// </summary>
    public static int Load(DateTime day, string? dir = null) => TryLoad(day, dir).Value;

    public static void Increment(DateTime day, string? dir = null) => TryIncrement(day, dir);

    internal static bool TryIncrement(DateTime day, string? directory = null)
    {
        lock (Gate)
        {
            var current = TryLoad(day, directory);
            // Stops at int.MaxValue so the count cannot overflow.
            if (!current.Ok || current.Value == int.MaxValue) return false;
            var p = PathFor(day, directory);
            var temp = p + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Writes to a temp file, then moves it over the target, so readers never see a
                // half-written count.
                File.WriteAllText(temp, BuildJson(current.Value + 1));
                File.Move(temp, p, true);
                foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(p)!, "clean-count-*.json"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    const string Prefix = "clean-count-";
                    // Names that are not in yyyyMMdd form are skipped; a file eight days older
                    // than day is deleted, and one seven days older is kept.
                    if (DateTime.TryParseExact(name[Prefix.Length..], "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out var fileDay)
                        && (day.Date - fileDay.Date).TotalDays > MaxKeepDays)
                        File.Delete(file);
                }
                return true;
            }
            catch (Exception ex) { App.Log("(memory) quota persistence unavailable: " + ex.GetType().Name); return false; }
            finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } }
        }
    }

    /// <summary>
    /// One static lock covers every directory, so all loads and increments in the process run one
    /// at a time.
    /// </summary>
    private static readonly object Gate = new();
}
