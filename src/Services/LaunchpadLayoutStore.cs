/*
 * Loads and saves the launchpad layout as indented JSON, by default in a FenriNor folder under the
 * user's application data. A missing file gives a fresh layout. A read, parse or version failure
 * also gives a fresh layout, but it marks the store read-only so that Save leaves the existing
 * file alone. Save normalizes the layout, writes a temporary file and then swaps it in.
 */
using System.IO;
using System.Text.Json;

namespace SydaFen.Services;

public sealed class LaunchpadLayoutStore
{
    private readonly string _path;
    private bool _readOnly;

    public LaunchpadLayoutStore(string? path = null)
    {
        _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FenriNor", "launchpad-layout.json");
    }

    public LaunchpadLayout Load()
    {
        if (!File.Exists(_path))
            return new LaunchpadLayout();
        try
        {
            var layout = JsonSerializer.Deserialize<LaunchpadLayout>(File.ReadAllText(_path))
                ?? throw new InvalidDataException("Empty launchpad layout");
            if (layout.Version != 1)
                throw new InvalidDataException("Unsupported launchpad layout version");
            layout.Normalize();
            return layout;
        }
        catch (Exception ex)
        {
            // Nothing clears this flag, so every later Save on this instance returns false without
            // writing.
            _readOnly = true;
            App.Log("启动台布局未加载，原文件已保留: " + ex.Message);
            return new LaunchpadLayout();
        }
    }

    public bool Save(LaunchpadLayout layout)
    {
        if (_readOnly)
            return false;
        var temp = _path + ".tmp";
        try
        {
            layout.Normalize();
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(temp, JsonSerializer.Serialize(layout, new JsonSerializerOptions { WriteIndented = true }));
            // File.Replace needs the destination to exist and keeps the previous file as .bak, so
            // a first save moves the temp file instead.
            if (File.Exists(_path))
                File.Replace(temp, _path, _path + ".bak");
            else
                File.Move(temp, _path);
            return true;
        }
        catch (Exception ex)
        {
            App.Log("启动台布局保存失败: " + ex.Message);
            try { File.Delete(temp); } catch { }
            return false;
        }
    }
}
