namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Asks the till's host for a manager PIN/password — the host closes the drawer and
/// shows the `ManagerAuthDialog` over the till (which stays up behind it), then
/// answers here. This is the seam that removes the "circular" manager chain (BUG-06):
/// the host can verify the credential against the local speed-gate worker
/// (`PosOfflineCache.VerifyManagerPinAsync`, which walks EVERY manager's hash — that's
/// how a second manager's PIN correctly authorises an override you start) or verify
/// online against head office (`/api/approvals/request-and-use`, which logs a manager
/// self-use as "self"). Mirrors `DrawerAlert` (confirmation dialogs) — the host
/// implements its own flow, usually `ConfirmWithManagerAsync`.
/// </summary>
public sealed class ManagerAuthRequest
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation off the host's
    /// Complete call stack, so the host finishes closing its dialog before the caller resumes.
    /// </summary>
    private readonly TaskCompletionSource<ManagerAuthOutcome> _tcs
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Both strings are shown as given; neither is checked for null or trimmed.
    /// </summary>
    public ManagerAuthRequest(string title, string subtitle)
    {
        Title = title;
        Subtitle = subtitle;
    }

    /// <summary>The dialog's heading, e.g. "Void this sale". Caller's wording.</summary>
    public string Title { get; }

    /// <summary>
    /// Why authority is needed — shown under the title, e.g. "R750 sale, 3 items." or
    /// "Change the till date (was set)". Empty when there's nothing to add.
    /// </summary>
    public string Subtitle { get; }

    /// <summary>Completes with the entered credential, or null if the manager cancelled.</summary>
    public Task<ManagerAuthOutcome> Task => _tcs.Task;

    /// <summary>
    /// Host-side: hand back the outcome — the authorising manager plus the credential
    /// that was verified — or null for a cancelled dialog. Also completed with null by
    /// the host if there's no host/shell to ask.
    /// </summary>
    public void Complete(ManagerAuthOutcome outcome) => _tcs.TrySetResult(outcome);
}
