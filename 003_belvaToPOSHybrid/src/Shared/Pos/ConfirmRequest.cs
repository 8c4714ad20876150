namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// Asks the till's host to pick one of a choice's options — the host draws its own
/// overlay over the till (which stays up behind it), then answers here. The dialog's
/// shape (centered card, emphasized cancel, size knobs) lives on the
/// `ConfirmChoiceDialog` instance upstairs, not here. This is the seam that removes
/// the solitary shell's "circular" confirm path: the shell can't show a modal *inside
/// the till* — `PosLayout` unmounts with `<ReadyView>` the moment a confirm arms
/// behind it.
/// </summary>
public sealed class ConfirmRequest
{
    /// <summary>
    /// Continuations run asynchronously so the caller never resumes inside the host's Complete
    /// call.
    /// </summary>
    private readonly TaskCompletionSource<int> _tcs
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// The array is kept as passed, not copied; the returned index refers to positions in it, so
    /// callers should not reorder it after asking.
    /// </summary>
    public ConfirmRequest(string title, string text, string[] options)
    {
        Title = title;
        Text = text;
        Options = options;
    }

    /// <summary>The dialog's heading. Plain text.</summary>
    public string Title { get; }

    /// <summary>The body — multi-line is fine ("\n\nAre you sure?").</summary>
    public string Text { get; }

    /// <summary>Labels in display order (the host stays order-agnostic).</summary>
    public string[] Options { get; }

    /// <summary>Completes with the chosen option's index, or -1 if cancelled.</summary>
    public Task<int> Task => _tcs.Task;

    /// <summary>Host-side: hand back the pick. Also completed with -1 by the host if there's no host/shell to ask.</summary>
    public void Complete(int choice) => _tcs.TrySetResult(choice);
}
