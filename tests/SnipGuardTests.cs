using SydaFen.Services.Snip;

namespace SydaFen.Tests;

public class SnipGuardTests
{
    [Fact]
    public void LeaseBlocksDismissalAndStalesVersionsReadBeforeIt()
    {
        long before = SnipDismissalGuard.Version;
        Assert.True(SnipDismissalGuard.CanDismiss(before));

        var outer = SnipDismissalGuard.Enter();
        var inner = SnipDismissalGuard.Enter();
        long during = SnipDismissalGuard.Version;
        inner.Dispose();
        inner.Dispose(); // a second Dispose must not release the outer lease
        Assert.True(SnipDismissalGuard.IsSuppressed);
        Assert.False(SnipDismissalGuard.CanDismiss(SnipDismissalGuard.Version));

        outer.Dispose();
        Assert.False(SnipDismissalGuard.IsSuppressed);
        // Any observation that spans a lease fails, even once the guard is free again.
        Assert.False(SnipDismissalGuard.CanDismiss(before));
        Assert.False(SnipDismissalGuard.CanDismiss(during));
        Assert.True(SnipDismissalGuard.CanDismiss(SnipDismissalGuard.Version));
    }
}
