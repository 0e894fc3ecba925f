/*
 * Checks that SettingsService saves into a folder that does not exist yet and loads the values
 * back. An unreadable file yields defaults, and its content is kept beside it with a .bad suffix.
 */
using SydaFen.Models;
using SydaFen.Services;

namespace SydaFen.Tests;

public class StartTests
{
    [Fact]
    public void SettingsSaveAndLoadBackAndACorruptFileGivesDefaults()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "settings.json");
        var settings = new AppSettings { TopIslandLastPage = 2, LaunchpadIconSize = 96 };

        var saved = SettingsService.TrySave(settings, out var error, path);
        var loaded = SettingsService.Load(path);
        // The JSON is cut off mid-value, so parsing fails.
        File.WriteAllText(path, "{ \"LaunchpadIconSize\": ");
        var corrupt = SettingsService.Load(path);

        Assert.True(saved, error);
        Assert.Equal(2, loaded.TopIslandLastPage);
        Assert.Equal(96, loaded.LaunchpadIconSize);
        Assert.Equal(new AppSettings().LaunchpadIconSize, corrupt.LaunchpadIconSize);
        Assert.Equal(0, corrupt.TopIslandLastPage);
        Assert.Equal("{ \"LaunchpadIconSize\": ", File.ReadAllText(path + ".bad"));
    }
}
