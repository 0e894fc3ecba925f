using SydaFen.Services.Search;

namespace SydaFen;

/// <summary>
/// [launchpad] The Everything file-search client. The launchpad window joins through
/// App.Launchpad.Window.cs.
/// </summary>
public partial class App
{
    public EverythingIpcClient EverythingClient { get; private set; } = null!;

    partial void StartEverything()
    {
        // The reply window and its message pump are created by the first search.
        EverythingClient = new EverythingIpcClient();
        OnExit(EverythingClient.Dispose);
    }
}
