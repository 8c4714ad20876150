namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>
/// A toast that outlives the page that raised it and sits on top of everything. Raise
/// it before navigating away — `Cart.Reset()` navigates when the navigation lock is
/// off, and a toast raised on the page being left blinks away before it can be read.
/// Same shape as `DrawerAlert`/`ManagerAuthRequest`: the host paints it and answers,
/// over in `ToastHost.razor` at the bottom of the chosen shell's `<CascadingValue>`
/// chain (`PosLayout`/`ShellRoot`).
/// </summary>
/// <param name="Id">
/// A stable identity for a toast. Used as the render `key` so a toast *replaces* an
/// older one when a queued outbox flood clears (BUG-18 phase 2), instead of stacking
/// a separate item per queued op — without this, draining N queued ops raised N
/// "synced" bursts in under a second, and Blazor's non-lazy `@for` re-render bound
/// each burst's body slot to the wrong item as the list shifted.
/// </param>
public record PosToast(Guid Id, string Text, PosToastKind Kind, string Icon);
