/*
 * Checks the workbench navigation helpers: merging a saved route order with the defaults, moving
 * one route, and the back stack that always leads home. The order helpers work on plain string
 * lists, and the navigation state is a small object driven by Navigate and Back.
 */
using SydaFen.Services;

namespace SydaFen.Tests;

public class WorkbenchTests
{
    [Fact]
    public void NavOrder_SavedRoutesFirst_UnknownBlankDuplicateAndSettingsDropped_MissingDefaultsAppended()
    {
        var defaults = new[] { "home", "shixu", "clipboard", "island", "settings" };

        var order = WorkbenchNavOrderHelper.ApplyOrder(defaults,
            new[] { "Island", "gone", "", "island", "settings", "home" });

        // The saved spelling "Island" is kept, unknown, blank and duplicate routes are dropped,
        // and "settings" is excluded even from the defaults; the remaining defaults follow in
        // their default order.
        Assert.Equal(new[] { "Island", "home", "shixu", "clipboard" }, order);
        Assert.Equal(new[] { "home", "shixu", "clipboard", "island" }, WorkbenchNavOrderHelper.ApplyOrder(defaults, null));
    }

    [Fact]
    public void MoveRoute_InsertsAtTheIndexAfterRemoval_ClampsAndIgnoresUnknownRoutes()
    {
        var routes = new List<string> { "home", "shixu", "clipboard", "island" };

        // The route is removed first and then inserted at the index in the shortened list; 99
        // clamps to the end, and an unknown route leaves the list as it is.
        WorkbenchNavOrderHelper.MoveRoute(routes, "home", 2);
        Assert.Equal(new[] { "shixu", "clipboard", "home", "island" }, routes);

        WorkbenchNavOrderHelper.MoveRoute(routes, "shixu", 99);
        Assert.Equal(new[] { "clipboard", "home", "island", "shixu" }, routes);

        WorkbenchNavOrderHelper.MoveRoute(routes, "wallpaper", 0);
        Assert.Equal(new[] { "clipboard", "home", "island", "shixu" }, routes);
    }

    [Fact]
    public void Navigation_BackReturnsHomeOnce_BlankRouteIsHome()
    {
        var nav = new WorkbenchNavigationState();
        Assert.False(nav.CanGoBack);

        nav.Navigate("island");
        Assert.True(nav.CanGoBack);
        // Back yields home once and then null, since the history only goes back to home.
        Assert.Equal("home", nav.Back());
        Assert.Null(nav.Back());
        Assert.Equal("home", nav.Current);

        // A blank route is treated as home.
        nav.Navigate("  ");
        Assert.Equal("home", nav.Current);
    }
}
