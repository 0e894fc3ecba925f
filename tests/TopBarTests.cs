/*
 * Checks the pure policy methods behind the top bar and its island: page catalog and enabled-page
 * lists, paging, mode and state choice, pill and panel sizes, playlist scrolling, low-battery
 * alerts, device labels, wheel stepping and bar layout. Each test calls static methods with fixed
 * inputs and compares exact results, so the asserted numbers act as worked examples of each rule.
 */
using SydaFen.Services;
using SydaFen.Views;

namespace SydaFen.Tests;

public class TopBarTests
{
    [Fact]
    public void ModuleCatalogCoversEveryPageInOrderWithRoundTrippingKeys()
    {
        // The catalog is indexed by enum value, so position i must hold page i, and each key must
        // survive KeyOf and TryParseKey in both directions.
        var catalog = DynamicIslandPolicy.ModuleCatalog;
        Assert.Equal(DynamicIslandPolicy.PageCount, catalog.Count);
        for (int i = 0; i < catalog.Count; i++)
        {
            Assert.Equal((DynamicIslandPage)i, catalog[i].Page);
            Assert.Equal(catalog[i].Key, DynamicIslandPolicy.KeyOf(catalog[i].Page));
            Assert.True(DynamicIslandPolicy.TryParseKey(catalog[i].Key, out var page));
            Assert.Equal(catalog[i].Page, page);
        }
    }

    [Fact]
    public void EnabledPagesKeepFirstOrderDropUnknownsAndNeverComeOutEmpty()
    {
        // A null list means no saved choice and yields every catalog page in catalog order.
        Assert.Equal(catalogPages(), DynamicIslandPolicy.ResolveEnabledPages(null));
        // The leading space is trimmed and the enum name is accepted next to the short key;
        // "bogus" is dropped, and the later "sysmon" is a duplicate, so SystemMonitor keeps its
        // first slot.
        var pages = DynamicIslandPolicy.ResolveEnabledPages(new[] { " SystemMonitor", "bogus", "todo", "sysmon" });
        Assert.Equal(new[] { DynamicIslandPage.SystemMonitor, DynamicIslandPage.Todo }, pages);
        // Persisting writes the short keys, not the enum names that were read.
        Assert.Equal(new[] { "sysmon", "todo" }, DynamicIslandPolicy.ToPersistedKeys(pages));
        // When nothing parses, the result falls back to Music alone rather than an empty list.
        Assert.Equal(new[] { DynamicIslandPage.Music }, DynamicIslandPolicy.ResolveEnabledPages(new[] { "nope" }));

        static DynamicIslandPage[] catalogPages() => DynamicIslandPolicy.ModuleCatalog.Select(m => m.Page).ToArray();
    }

    [Fact]
    public void PagingWrapsOverEnabledPagesOneStepAtATime()
    {
        var enabled = new[] { DynamicIslandPage.Music, DynamicIslandPage.Todo, DynamicIslandPage.Shelf };
        // The delta counts only by its sign: -3 is one step back from index 0, which wraps to
        // Shelf at index 2, and +5 from Shelf wraps forward to Music.
        Assert.Equal(DynamicIslandPage.Shelf, DynamicIslandPolicy.CycleEnabledPage(DynamicIslandPage.Music, -3, enabled));
        Assert.Equal(DynamicIslandPage.Music, DynamicIslandPolicy.CycleEnabledPage(DynamicIslandPage.Shelf, 5, enabled));
        // A page that is not enabled goes to the first enabled one, not to a neighbour.
        Assert.Equal(DynamicIslandPage.Music, DynamicIslandPolicy.CycleEnabledPage(DynamicIslandPage.Health, 1, enabled));
        // Coercing a page that is not enabled also picks the first enabled page.
        Assert.Equal(DynamicIslandPage.Music, DynamicIslandPolicy.CoerceActivePage(DynamicIslandPage.Clipboard, enabled));
        // Without an enabled list, paging runs over the full catalog: -8 is one step back, so
        // Music wraps to SystemMonitor.
        Assert.Equal(DynamicIslandPage.SystemMonitor, DynamicIslandPolicy.CyclePage(DynamicIslandPage.Music, -8));
    }

    [Fact]
    public void ModeAndStateSelection()
    {
        // Modes are trimmed and lower-cased and their aliases are mapped; null becomes "island".
        Assert.Equal("autohide", DynamicIslandPolicy.NormalizeMode(" Hover "));
        Assert.Equal("off", DynamicIslandPolicy.NormalizeMode("disabled"));
        Assert.Equal("island", DynamicIslandPolicy.NormalizeMode(null));
        // "off" hides the island even with every flag set; the second flag hides it even when the
        // first is set.
        Assert.Equal(DynamicIslandState.FullscreenHidden, DynamicIslandPolicy.SelectState("off", false, true, true, true));
        Assert.Equal(DynamicIslandState.FullscreenHidden, DynamicIslandPolicy.SelectState("island", true, true, false, true));
        // With the second flag clear, the first flag expands the island.
        Assert.Equal(DynamicIslandState.Expanded, DynamicIslandPolicy.SelectState("island", true, false, true, false));
        // In "autohide" the island shows only as a toast when the last flag is set and hides
        // otherwise, while "island" rests as the compact pill.
        Assert.Equal(DynamicIslandState.Toast, DynamicIslandPolicy.SelectState("autohide", false, false, false, true));
        Assert.Equal(DynamicIslandState.FullscreenHidden, DynamicIslandPolicy.SelectState("autohide", false, false, false, false));
        Assert.Equal(DynamicIslandState.CompactPill, DynamicIslandPolicy.SelectState("island", false, false, false, false));
    }

    [Fact]
    public void CompactWidthAddsCapsulesAndStaysInsideTheScreen()
    {
        // 84 + battery 52 + weather 42 + media 22.
        Assert.Equal(200, DynamicIslandPolicy.CompactPillWidth(true, false, true, false, 1920, hasBattery: true));
        Assert.Equal(276, DynamicIslandPolicy.CompactPillWidth(false, false, false, true, 1920));
        // The lyric pill with every extra: 264 + 44 + 40 + 62.
        Assert.Equal(410, DynamicIslandPolicy.CompactPillWidth(true, true, true, false, 1920, true, true));
        // A 200 DIP screen leaves 24 DIP of margin.
        Assert.Equal(176, DynamicIslandPolicy.CompactPillWidth(false, false, false, true, 200));
        // A narrow screen still gets a 300 DIP expanded panel.
        Assert.Equal(300, DynamicIslandPolicy.ExpandedWidth(100));
        // Setting the third argument takes 60 DIP off the Music page height, from 284 to 224.
        Assert.Equal(284, DynamicIslandPolicy.ExpandedHeight(1920, DynamicIslandPage.Music, false, true));
        Assert.Equal(224, DynamicIslandPolicy.ExpandedHeight(1920, DynamicIslandPage.Music, true, true));
    }

    [Fact]
    public void PlaylistWindowAndStripOffsetsInvertEachOther()
    {
        // The playlist window holds 45 items, with 22 before the current one: index 50 gives 28 to
        // 73; near the start it pins to 0, and near the end it pins to the count, so 90 gives 55
        // to 100.
        Assert.Equal((0, 45), DynamicIslandPolicy.SlicePlaylistWindow(100, 3));
        Assert.Equal((55, 100), DynamicIslandPolicy.SlicePlaylistWindow(100, 90));
        Assert.Equal((28, 73), DynamicIslandPolicy.SlicePlaylistWindow(100, 50));
        // An empty playlist gives an empty window.
        Assert.Equal((0, 0), DynamicIslandPolicy.SlicePlaylistWindow(0, 0));
        for (int i = 0; i < 5; i++)
        {
            // The round trip with 20 DIP of drift still lands on the same index, so the
            // nearest-index lookup rounds within half of the 60 DIP item width.
            double offset = DynamicIslandPolicy.CalculatePlaylistStripOffset(i, 5, 300, 60);
            Assert.Equal(i, DynamicIslandPolicy.NearestPlaylistIndexFromOffset(offset + 20, 5, 300, 60));
        }
        // The first item is centred: (300 - 60) / 2 = 120.
        Assert.Equal(120, DynamicIslandPolicy.CalculatePlaylistStripOffset(0, 5, 300, 60));
        // With no items there is no index, so the lookup returns -1; a far overshoot clamps to the
        // last index, 4.
        Assert.Equal(-1, DynamicIslandPolicy.NearestPlaylistIndexFromOffset(0, 0, 300, 60));
        Assert.Equal(4, DynamicIslandPolicy.NearestPlaylistIndexFromOffset(-10_000, 5, 300, 60));
    }

    [Fact]
    public void LowBatteryAlertsOnlyBelowThresholdOnBatteryAndPerDevice()
    {
        var devices = new[]
        {
            new BluetoothDeviceInfo("Buds  Pro ", 5, "🎧"),
            new BluetoothDeviceInfo("Mouse", 10, "🖱", "id-1"),
            new BluetoothDeviceInfo("Pad", -1, "", "id-2"),
        };
        // The host at 9% and the buds at 5% alert, while the mouse at 10% does not, so the
        // threshold is strictly below 10; the -1 level reads as unknown and never alerts.
        var alerts = DynamicIslandPolicy.FindLowBatteryDevices(9, true, false, false, devices);
        // A device without an id is keyed as "bt:" plus its raw name, but its display name is only
        // trimmed at the ends, so the inner double space stays.
        Assert.Equal(new[] { "host:pc", "bt:Buds  Pro " }, alerts.Select(a => a.DeviceId));
        Assert.Equal("Buds  Pro", alerts[1].DisplayName);
        Assert.All(alerts, a => Assert.False(a.IsCharging));
        Assert.Empty(DynamicIslandPolicy.FindLowBatteryDevices(10, true, false, false, Array.Empty<BluetoothDeviceInfo>()));
        // With the fourth argument set, even a 5% host raises no alert.
        Assert.Empty(DynamicIslandPolicy.FindLowBatteryDevices(5, true, false, true, Array.Empty<BluetoothDeviceInfo>()));
    }

    [Fact]
    public void DeviceLabelsPreferAliasesThenKeywordsInOrder()
    {
        // Alias keys match after case folding and whitespace collapsing, and the alias value is
        // trimmed.
        var aliases = new Dictionary<string, string> { ["my   KEYS"] = " 小键盘 " };
        Assert.Equal("小键盘", DynamicIslandPolicy.ResolveDeviceTypeLabel("My Keys", null, aliases));
        Assert.Equal("耳机", DynamicIslandPolicy.ResolveDeviceTypeLabel("Sony Headphones"));
        // "Trackpad" contains "pad", yet it gets the mouse label, so mouse keywords are tried
        // before the tablet keywords that "iPad" hits.
        Assert.Equal("鼠标", DynamicIslandPolicy.ResolveDeviceTypeLabel("Magic Trackpad"));
        Assert.Equal("平板", DynamicIslandPolicy.ResolveDeviceTypeLabel("iPad"));
        // A null name falls back to the generic label.
        Assert.Equal("外设", DynamicIslandPolicy.ResolveDeviceTypeLabel(null));
    }

    [Fact]
    public void WheelStepsNeedEnoughTravelAndRespectCooldown()
    {
        // Setting the last step far in the past keeps the cooldown from blocking the first step.
        int acc = 0; long lastEvent = 0, lastStep = -1000;
        // Fine deltas of 30 need three events; a WPF delta toward the user moves forward.
        Assert.Equal(0, DynamicIslandPolicy.ConsumeWheelStep(ref acc, ref lastEvent, ref lastStep, -30, 1000));
        Assert.Equal(0, DynamicIslandPolicy.ConsumeWheelStep(ref acc, ref lastEvent, ref lastStep, -30, 1010));
        Assert.Equal(1, DynamicIslandPolicy.ConsumeWheelStep(ref acc, ref lastEvent, ref lastStep, -30, 1020));
        // A full notch inside the 45 ms cooldown is held back, then released as one step.
        Assert.Equal(0, DynamicIslandPolicy.ConsumeWheelStep(ref acc, ref lastEvent, ref lastStep, 120, 1030));
        Assert.Equal(-1, DynamicIslandPolicy.ConsumeWheelStep(ref acc, ref lastEvent, ref lastStep, 120, 1080));
    }

    [Fact]
    public void TopBarLayoutSizes()
    {
        // The bar width is capped at 600; below that it is the screen less 24, so 500 gives 476,
        // and 476 counts as compact while 600 does not.
        Assert.Equal(600, TopBarLayoutPolicy.Width(800));
        Assert.Equal(476, TopBarLayoutPolicy.Width(500));
        Assert.True(TopBarLayoutPolicy.Compact(476));
        Assert.False(TopBarLayoutPolicy.Compact(600));
        // Popup height is capped at 640, and a NaN screen height falls back to 420.
        Assert.Equal(640, TopBarLayoutPolicy.PopupHeight(2000));
        Assert.Equal(420, TopBarLayoutPolicy.PopupHeight(double.NaN));
        // The dock scroller is capped at 560; a 200 DIP height gives 140.
        Assert.Equal(560, TopBarLayoutPolicy.DockPopupScrollerMaxHeight(900, 0));
        Assert.Equal(140, TopBarLayoutPolicy.DockPopupScrollerMaxHeight(200, 0));
    }
}
