namespace belvaTo.Shared.Infrastructure.State;

/// <summary>App-wide state that the shell and pages redraw on: online, theme, pending sync, catalogue changes.</summary>
public sealed class AppState(UserSession session)
{
    private bool _isOnline = true;
    private bool _isDarkMode;
    private int _pendingSyncCount;

    public bool IsOnline
    {
        get => _isOnline;
        set { if (_isOnline == value) return; _isOnline = value; NotifyStateChanged(); }
    }

    public bool IsDarkMode
    {
        get => _isDarkMode;
        set { if (_isDarkMode == value) return; _isDarkMode = value; NotifyStateChanged(); }
    }

    /// <summary>Rows waiting in the local queue for the cloud.</summary>
    public int PendingSyncCount
    {
        get => _pendingSyncCount;
        set { if (_pendingSyncCount == value) return; _pendingSyncCount = value; NotifyStateChanged(); }
    }

    public bool HasPendingSync => PendingSyncCount > 0;

    public string? CurrentShopId => session.ShopId;

    public event Action? OnChange;

    /// <summary>Raised when products or categories changed locally, so lists reload.</summary>
    public event Action? CatalogChanged;

    public void NotifyCatalogChanged() => CatalogChanged?.Invoke();

    public void NotifyStateChanged() => OnChange?.Invoke();
}
