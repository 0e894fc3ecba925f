using SydaFen.Services.Abstractions;

namespace SydaFen.Tests;

public class StartTests
{
    private sealed class CountingService : IUtilityService
    {
        public int Initialized;
        public string ServiceId => "counting";
        public string DisplayName => "Counting";
        public UtilityServiceState State { get; private set; }
        public Task InitializeAsync(CancellationToken ct = default) { Initialized++; State = UtilityServiceState.Ready; return Task.CompletedTask; }
        public Task TeardownOrSuspendAsync() { State = UtilityServiceState.Suspended; return Task.CompletedTask; }
    }

    [Fact]
    public async Task UtilityHostLoadsAnUnloadedServiceOnceBeforeItsWork()
    {
        using var host = new UtilityServiceHost();
        var service = new CountingService();
        host.Register(service);

        var first = await host.RunAsync("COUNTING", s => Task.FromResult(s.State));
        await host.RunAsync("counting", s => Task.FromResult(0));

        Assert.Equal(UtilityServiceState.Ready, first);
        Assert.Equal(1, service.Initialized);
    }
}
