namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// The till shell's state that every page shares: toasts, which panel is open, and the questions
/// the shell asks on a page's behalf (a manager's PIN, a yes or no).
/// </summary>
public sealed class PosUiService
{
    /// <summary>A sale just finished at this till, for the receipt and the customer display.</summary>
    public sealed record SaleSummary(string TransactionNumber, decimal Total, string Method, decimal Change, DateTime At);

    private readonly List<PosToast> _toasts = [];
    private bool _isNotificationsOpen, _isProfileOpen, _isMoreOpen, _isCashPanelOpen, _isSearchOpen, _isSigningOut;

    public IReadOnlyList<PosToast> Toasts { get { lock (_toasts) return [.. _toasts]; } }
    public bool IsNotificationsOpen { get => _isNotificationsOpen; set => Set(ref _isNotificationsOpen, value); }
    public bool IsProfileOpen { get => _isProfileOpen; set => Set(ref _isProfileOpen, value); }
    public bool IsMoreOpen { get => _isMoreOpen; set => Set(ref _isMoreOpen, value); }
    public bool IsCashPanelOpen { get => _isCashPanelOpen; set => Set(ref _isCashPanelOpen, value); }
    public bool IsSearchOpen { get => _isSearchOpen; set => Set(ref _isSearchOpen, value); }
    public bool IsSigningOut { get => _isSigningOut; set => Set(ref _isSigningOut, value); }

    /// <summary>A search for the sell page to run when it opens (from a notification, say).</summary>
    public string? PendingSearch { get; set; }

    /// <summary>The manager-PIN question on screen, if any.</summary>
    public ManagerAuthRequest? PendingManagerAuth { get; private set; }

    /// <summary>The yes-or-no question on screen, if any.</summary>
    public ConfirmRequest? PendingConfirm { get; private set; }

    public event Action? OnChange;
    public event Action<SaleSummary>? OnSaleCompleted;

    public void Success(string text) => Toast(text, PosToastKind.Success, 3500);
    public void Info(string text) => Toast(text, PosToastKind.Info, 4000);
    public void Warn(string text) => Toast(text, PosToastKind.Warning, 5000);
    public void Error(string text) => Toast(text, PosToastKind.Danger, 6000);

    /// <summary>Shows a toast for <paramref name="milliseconds"/>.</summary>
    public void Toast(string text, PosToastKind kind, int milliseconds, string? icon = null)
    {
        var toast = new PosToast(Guid.NewGuid(), text, kind, icon ?? kind switch
        {
            PosToastKind.Success => "check-circle",
            PosToastKind.Warning => "alert-triangle",
            PosToastKind.Danger => "x-circle",
            _ => "info",
        });
        lock (_toasts) _toasts.Add(toast);
        OnChange?.Invoke();
        _ = Task.Delay(milliseconds).ContinueWith(_ =>
        {
            lock (_toasts) _toasts.Remove(toast);
            OnChange?.Invoke();
        }, TaskScheduler.Default);
    }

    /// <summary>Asks for a manager's PIN; null when the cashier cancels.</summary>
    public Task<ManagerAuthOutcome?> RequestManagerAuthAsync(string title, string subtitle = "")
    {
        PendingManagerAuth?.Complete(null!);
        var request = new ManagerAuthRequest(title, subtitle);
        PendingManagerAuth = request;
        OnChange?.Invoke();
        return request.Task!;
    }

    /// <summary>Answers the PIN question on screen (null: cancelled) and closes it.</summary>
    public void ResolveManagerAuth(ManagerAuthOutcome? outcome)
    {
        var request = PendingManagerAuth;
        PendingManagerAuth = null;
        request?.Complete(outcome!);
        OnChange?.Invoke();
    }

    /// <summary>Asks a question with a button per option; the answer is the chosen option's index, -1 if dismissed.</summary>
    public async Task<int> ConfirmAsync(string title, string text, params string[] options)
    {
        PendingConfirm?.Complete(-1);
        var request = new ConfirmRequest(title, text, options);
        PendingConfirm = request;
        OnChange?.Invoke();
        try { return await request.Task; }
        finally
        {
            if (PendingConfirm == request) PendingConfirm = null;
            OnChange?.Invoke();
        }
    }

    /// <summary>Tells the shell a sale finished.</summary>
    public void SaleCompleted(SaleSummary sale) => OnSaleCompleted?.Invoke(sale);

    private void Set(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        OnChange?.Invoke();
    }
}
