using SydaFen.Services.Account;
using SydaFen.Views;

namespace SydaFen;

/// <summary>
/// [account] The sign-in gate: the shell starts only for a signed-in account with an active
/// membership, and locks again when the service revokes it.
/// </summary>
public partial class App
{
    private AuthGateWindow? _authGate;

    public ISupabaseAuthService AuthService { get; private set; } = null!;

    partial void StartAuth()
    {
        var service = new SupabaseAuthService(SupabaseConfig.Load());
        AuthService = service;
        OnExit(service.Dispose);
        service.AuthStateChanged += OnAuthStateChanged;
        _ = RestoreSessionAndGateAsync();
    }

    private async Task RestoreSessionAndGateAsync()
    {
        try
        {
            await AuthService.RestoreSessionAsync();
        }
        catch (Exception ex)
        {
            Log("(auth) restore failed: " + ex.Message);
        }

        if (AuthService.IsAuthenticated)
        {
            OnAuthCompleted();
        }
        else
        {
            ShowAuthGate(AuthService.LastAuthNotice);
        }
    }

    /// <summary>The gate's success path calls OnAuthCompleted; its close without sign-in calls ExitApp.</summary>
    private void ShowAuthGate(string? notice)
    {
        if (_authGate != null)
        {
            _authGate.UpdateNoticeAndRefresh(notice);
            _authGate.Activate();
            return;
        }
        var gate = new AuthGateWindow(AuthService, notice);
        gate.Closed += (_, _) => { if (_authGate == gate) _authGate = null; };
        _authGate = gate;
        gate.Show();
    }

    /// <summary>A revocation (sign-out, expiry, suspension, device limit, clock rollback, grace over) locks the shell again.</summary>
    private void OnAuthStateChanged(object? sender, AuthStateChangedEventArgs e)
    {
        if (e.IsAuthenticated || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (IsDesktopShellLocked || AuthService.IsAuthenticated) return;
            IsDesktopShellLocked = true;
            Log("(auth) shell locked: " + e.RevocationReason);
            HideShellForLock();
            ShowAuthGate(e.NoticeMessage ?? AuthService.LastAuthNotice);
        });
    }

    /// <summary>Hides the shell's windows while the gate is up; OnShellUnlocked shows them again.</summary>
    private void HideShellForLock()
    {
        Widgets?.HideAllForLock();
        _widgetGallery?.HideGallery();
        TopBar?.CloseUtilityHubForLock();
        Launchpad?.Hide();
        TopBar?.Hide();
        Dock?.Hide();
        _fileZone?.Hide();
        _lyricsOverlay?.Hide();
    }

    partial void OnShellUnlocked()
    {
        TopBar?.Show();
        Dock?.Show();
        _fileZone?.Show();
        Widgets?.ShowAllAfterUnlock();
        ShowLyricsOverlayAtStart();
    }
}
