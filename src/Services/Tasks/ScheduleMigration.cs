using System.IO;
using System.Security.Cryptography;
using System.Text;
using SydaFen.Models;

namespace SydaFen.Services.Tasks;

public static class ScheduleMigration
{
    public static bool Run(TaskStore store, AppSettings settings)
    {
        var legacy = settings.Widgets.Where(w => w.Type == "todo" || w.Type == "calendar").ToList();
        if (legacy.Count == 0) return false;
        if (store.IsReadOnly) return false;
        var imports = new List<TaskItem>();
        for (var index = 0; index < legacy.Count; index++)
        {
            var instance = legacy[index];
            if (!WidgetDocument.TryRead(instance.Payload, out var document))
                throw new InvalidDataException("旧组件数据无法解析，已保留原入口");
            // Each item's LegacyKey combines the widget type, the widget's position in the legacy
            // list, a SHA-256 hex hash of its payload, and the row index.
            var batch = instance.Type + ":" + index + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(instance.Payload ?? "")));
            var rowIndex = 0;
            if (instance.Type == "todo")
            {
                foreach (var entry in document.Items)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Text))
                        imports.Add(TaskStore.Create(entry.Text) with
                        {
                            IsCompleted = entry.Done,
                            CompletedAt = entry.Done ? DateTime.UtcNow : null,
                            LegacyKey = batch + ":" + rowIndex,
                        });
                    // The row index also counts blank entries that are skipped, so each key tracks
                    // the entry's position in the payload.
                    rowIndex++;
                }
            }
            else
            {
                foreach (var entry in document.Events)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Text))
                        imports.Add(TaskStore.Create(entry.Text, entry.Date.Date) with
                        {
                            Kind = ScheduleKind.Event, AllDay = true, LegacyKey = batch + ":" + rowIndex,
                        });
                    rowIndex++;
                }
            }
        }
        Directory.CreateDirectory(store.DirectoryPath);
        var backup = Path.Combine(store.DirectoryPath, "widgets-before-shixu-" + Guid.NewGuid().ToString("N") + ".json");
        // CreateNew with a random name never overwrites an earlier backup. Flush(true) pushes the
        // bytes to disk before the import begins.
        using (var stream = new FileStream(backup, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(stream, settings.Widgets);
            stream.Flush(true);
        }
        store.Backup();
        store.ImportLegacy(imports);
        var previous = legacy[0];
        // The new widget takes the first legacy widget's position. It is added only if no "shixu"
        // widget exists yet.
        if (!settings.Widgets.Any(w => w.Type == "shixu"))
            settings.Widgets.Add(new WidgetInstance { Type = "shixu", Left = previous.Left, Top = previous.Top, SizePreset = 1 });
        settings.Widgets.RemoveAll(w => w.Type == "todo" || w.Type == "calendar");
        return true;
    }
}
