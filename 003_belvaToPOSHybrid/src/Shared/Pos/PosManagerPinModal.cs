/*
 * Shows a manager-authorization dialog whenever the UI service holds a pending request, and
 * resolves that request by PIN or by a phone approval. A PIN goes to the manager auth service. A
 * phone ask creates an approval, stores it in _waiting and starts a background poll tied to
 * _poll's token. Each poll result is applied on the renderer's dispatcher until the approval
 * reaches a terminal status. StopWaiting is the single place that clears _waiting and cancels the
 * poll, and it can also cancel the approval on the server. Refresh, Cancel and Dispose all route
 * through it, so a closed or disposed dialog never leaves a phone request open.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

/// <summary>Global PIN prompt for manager authorization, stacked over the current sheet so the parked form is kept.
///
/// Two ways to unlock:
///   • <b>Ask on their phone</b> — creates an <c>ApprovalRequest</c>, watches it, and resolves the prompt
///     the moment a manager taps Approve in the Admin app.
///   • <b>Enter PIN</b> — verified by the manager auth service; an offline authorisation is verified on sync.
///
/// Asking never ends the request: the manager may Decline or walk away, so we watch until we GET a terminal row.</summary>
public class PosManagerPinModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Services are injected by the framework; the null-forgiving initializers only silence
    /// nullability warnings until injection runs.
    /// </summary>
    [Inject] private IApprovalsApi Approvals { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ManagerAuthService ManagerAuth { get; set; } = null!;
    [Inject] private PosUiService Ui { get; set; } = null!;

    /// <summary>
    /// Captured from the rendered pin pad so Verify can reset it after an attempt; null until the
    /// pad first renders or while the waiting view replaces it.
    /// </summary>
    private PosPinPad? _pad;
    private bool _busy, _asking;
    private string? _error;
    /// <summary>
    /// Non-null exactly while a phone approval is being watched; it switches the body between the
    /// pin pad and the waiting view.
    /// </summary>
    private ApprovalDto? _waiting;
    /// <summary>
    /// Token source for the current poll loop; replaced on each ask and cancelled by StopWaiting.
    /// </summary>
    private CancellationTokenSource? _poll;

    /// <summary>
    /// Emitted on every render, even with no dialog open, so the pulse class is always defined; the
    /// reduced-motion query turns the animation off.
    /// </summary>
    private const string PulseStyles =
        "<style>\n" +
        "    .pos-approval-pulse { width: 64px; height: 64px; border-radius: 50%; display: grid; place-items: center; color: var(--pos-accent, #FF6B00);\n" +
        "        background: color-mix(in srgb, var(--pos-accent, #FF6B00) 14%, transparent); animation: pos-approval-pulse 1.4s ease-in-out infinite; }\n" +
        "    @keyframes pos-approval-pulse { 0%, 100% { box-shadow: 0 0 0 0 color-mix(in srgb, var(--pos-accent, #FF6B00) 45%, transparent); } 50% { box-shadow: 0 0 0 14px transparent; } }\n" +
        "    @media (prefers-reduced-motion: reduce) { .pos-approval-pulse { animation: none; } }\n" +
        "</style>";

    /// <summary>
    /// Paired with the unsubscribe in Dispose; without it the handler would keep the component
    /// alive after removal.
    /// </summary>
    protected override void OnInitialized() => Ui.OnChange += Refresh;

    /// <summary>
    /// Marshals onto the component's dispatcher because OnChange can be raised from code outside a
    /// render cycle.
    /// </summary>
    private void Refresh() => InvokeAsync(() =>
    {
        // Once the pending request has gone, whether resolved or cancelled elsewhere, leftover
        // error and busy state are cleared and any outstanding phone ask is cancelled on the
        // server.
        if (Ui.PendingManagerAuth is null) { _error = null; _busy = false; StopWaiting(cancelOnServer: true); }
        StateHasChanged();
    });

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var req = Ui.PendingManagerAuth;
        if (req is not null)
        {
            __builder.OpenComponent<PosModal>(0);
            __builder.AddComponentParameter(1, nameof(PosModal.Size), "sm");
            // 1060 stacks this dialog above a PosModal left at its default z-index of 1000, so the
            // sheet underneath stays mounted.
            __builder.AddComponentParameter(2, nameof(PosModal.ZIndex), 1060);
            __builder.AddComponentParameter(3, nameof(PosModal.OnClose), EventCallback.Factory.Create(this, Cancel));
            __builder.AddComponentParameter(4, nameof(PosModal.AriaLabel), "Manager authorization");
            __builder.AddComponentParameter(5, nameof(PosModal.ChildContent), (RenderFragment)(body => RenderBody(body, req)));
            __builder.CloseComponent();
        }
        __builder.AddMarkupContent(6, PulseStyles);
    }

    private void RenderBody(RenderTreeBuilder b, ManagerAuthRequest req)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-modal__head");
        b.AddAttribute(2, "style", "margin-bottom:20px");
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "pos-logo-disc");
        b.OpenElement(5, "img");
        b.AddAttribute(6, "src", TillPlatform.Asset("img/belvato-mark.jpg"));
        b.AddAttribute(7, "alt");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(8, "div");
        b.AddMarkupContent(9, "<div class=\"pos-modal__title\">Manager authorization</div>");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "pos-modal__sub");
        b.AddContent(12, req.Title);
        b.AddContent(13, " • ");
        b.AddContent(14, _waiting is null ? "Requires PIN" : "Waiting for a manager");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(15, "button");
        b.AddAttribute(16, "type", "button");
        b.AddAttribute(17, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        b.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(19, "aria-label", "Cancel");
        // Icon uses three sequence numbers (20, 21, 22), which is why later fixed sequences skip
        // ahead.
        Icon(b, 20, "x", 14);
        b.CloseElement();
        b.CloseElement();

        if (!string.IsNullOrEmpty(req.Subtitle))
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "t-sm muted");
            b.AddAttribute(32, "style", "margin:-12px 0 16px");
            b.AddContent(33, req.Subtitle);
            b.CloseElement();
        }

        // Waiting view: replaces the pin pad while a phone approval is outstanding.
        if (_waiting is { } w)
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "col gap-3 text-center");
            b.AddAttribute(42, "role", "status");
            b.AddAttribute(43, "aria-live", "polite");
            b.AddAttribute(44, "style", "padding:8px 0 4px;align-items:center");
            b.OpenElement(45, "div");
            b.AddAttribute(46, "class", "pos-approval-pulse");
            Icon(b, 47, "smartphone", 28);
            b.CloseElement();
            b.OpenElement(50, "div");
            b.AddAttribute(51, "class", "fw-700 t-md");
            b.AddContent(52, "Asked ");
            b.AddContent(53, Names(w));
            b.CloseElement();
            b.AddMarkupContent(54, "<div class=\"t-sm muted\">Their phone is ringing. They can approve from the Admin app, or come to this till and enter their PIN.</div>");
            b.OpenElement(55, "div");
            b.AddAttribute(56, "class", "t-sm muted tnum");
            b.AddContent(57, "Waiting ");
            // Elapsed and Remaining are recomputed on each render, and the poll loop re-renders
            // about every two seconds, so these counters tick.
            b.AddContent(58, Elapsed(w));
            b.AddContent(59, " • expires in ");
            b.AddContent(60, Remaining(w));
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(61, "div");
            b.AddAttribute(62, "class", "row gap-2 mt-4");
            b.OpenElement(63, "button");
            b.AddAttribute(64, "type", "button");
            b.AddAttribute(65, "class", "pos-btn pos-btn--lg");
            b.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelRequest));
            b.AddContent(67, "Cancel request");
            b.CloseElement();
            b.OpenElement(68, "button");
            b.AddAttribute(69, "type", "button");
            b.AddAttribute(70, "class", "pos-btn pos-btn--primary pos-btn--lg grow");
            b.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UsePinInstead));
            Icon(b, 72, "key-round", 14);
            // Icon took 72 to 74, so the label continues at 75.
            b.AddContent(75, " Enter PIN instead");
            b.CloseElement();
            b.CloseElement();
        }
        else
        {
            b.OpenComponent<PosPinPad>(80);
            b.AddComponentParameter(81, "Busy", _busy);
            b.AddComponentParameter(82, "SubmitLabel", "Auth");
            b.AddComponentParameter(83, "SubmitIcon", "shield-check");
            b.AddComponentParameter(84, "OnSubmit", EventCallback.Factory.Create<string>(this, Verify));
            // With AutoSubmit set, the pad is expected to raise OnSubmit itself, which lands in
            // Verify.
            b.AddComponentParameter(85, "AutoSubmit", true);
            b.AddComponentReferenceCapture(86, value => _pad = (PosPinPad)value);
            b.CloseComponent();
            b.OpenElement(87, "button");
            b.AddAttribute(88, "type", "button");
            b.AddAttribute(89, "class", "pos-btn pos-btn--lg w-full mt-3 " + (_asking ? "pos-btn--loading" : ""));
            // Disabled while a create call is in flight, so a second tap cannot start a duplicate
            // request, and whenever the app reports itself offline.
            b.AddAttribute(90, "disabled", _asking || !AppState.IsOnline);
            b.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AskPhone(req)));
            Icon(b, 92, "smartphone", 14);
            b.AddContent(95, " Ask a manager on their phone");
            b.CloseElement();
            if (!AppState.IsOnline) { b.AddMarkupContent(96, "<div class=\"t-sm muted text-center mt-1\">Needs a connection — or enter a PIN.</div>"); }
        }

        if (!string.IsNullOrEmpty(_error))
        {
            b.OpenElement(100, "div");
            b.AddAttribute(101, "class", "pos-alert pos-alert--danger mt-3");
            b.AddContent(102, _error);
            b.CloseElement();
        }

        if (_waiting is null)
        {
            b.OpenElement(110, "div");
            b.AddAttribute(111, "class", "mt-3 t-sm muted text-center");
            b.AddContent(112, "Enter a manager or admin PIN to authorize • ");
            b.AddContent(113, Session.FullName);
            b.CloseElement();
        }
    }

    private static void Icon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<PosIcon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    /// <summary>
    /// Marks the dialog busy and re-renders before awaiting so the pad shows progress. On success
    /// it clears the pad and hands the outcome to the UI service. On failure it keeps the dialog
    /// open with the error text.
    /// </summary>
    private async Task Verify(string pin)
    {
        _busy = true; _error = null; StateHasChanged();
        var (outcome, error) = await ManagerAuth.VerifyAsync(pin);
        _busy = false;
        if (outcome is not null)
        {
            _pad?.Reset();
            Ui.ResolveManagerAuth(outcome);
            // An outcome not verified by the server is still accepted but raises a warning naming
            // the manager.
            if (!outcome.ServerVerified)
            {
                Ui.Warn($"Authorised offline by {outcome.Manager.ManagerName} — will be verified on sync.");
            }
        }
        else
        {
            _error = error;
            // Reset is called with true on failure, unlike the plain Reset after success.
            _pad?.Reset(true);
            StateHasChanged();
        }
    }

    /// <summary>Creates the request and starts watching it.</summary>
    private async Task AskPhone(ManagerAuthRequest req)
    {
        // _asking drives the loading style and the disabled state of the ask button; the finally
        // block always clears it.
        _asking = true; _error = null; StateHasChanged();
        try
        {
            var device = TillPlatform.DeviceName;
            // An empty device name is sent as null rather than as an empty string.
            var result = await Approvals.CreateAsync(new CreateApprovalRequest(req.Title, req.Subtitle, device.Length > 0 ? device : null));
            // A failed or empty response leaves _waiting null, so the pin pad stays on screen with
            // the message.
            if (!result.Success || result.Data is null) { _error = result.Message ?? "Couldn't reach the managers. Enter a PIN instead."; return; }
            _waiting = result.Data;
            _poll = new CancellationTokenSource();
            // The watch task is deliberately not awaited; it stops only through the token, so a
            // later ask gets a fresh token and loop.
            _ = WatchAsync(result.Data.Id, _poll.Token);
        }
        catch (Exception ex) { _error = belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex); }
        finally { _asking = false; StateHasChanged(); }
    }

    /// <summary>
    /// Polls the approval every two seconds until cancelled. Network errors and empty results are
    /// treated as "no answer yet". The approval is only applied when the token is still live and
    /// the id still matches _waiting.
    /// </summary>
    private async Task WatchAsync(string id, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay comes before each fetch, so the first check happens about two seconds
            // after the ask; cancelling during the delay exits at once.
            try { await Task.Delay(TimeSpan.FromSeconds(2), ct); } catch (OperationCanceledException) { break; }
            ApprovalDto? dto = null;
            try { dto = (await Approvals.GetAsync(id)).Data; }
            catch { /* a flaky frame isn't an answer — try again */ }
            // Even without new data the dialog re-renders so the elapsed and remaining timers keep
            // moving; a cancelled token then ends the loop at the while check.
            if (dto is null || ct.IsCancellationRequested) { await InvokeAsync(StateHasChanged); continue; }

            await InvokeAsync(() =>
            {
                // Re-checked on the dispatcher because StopWaiting may have run, or a new ask
                // replaced _waiting, while the fetch was in flight.
                if (ct.IsCancellationRequested || _waiting?.Id != dto.Id) { return; }
                if (dto.NotifiedNames.Count == 0) { dto.NotifiedNames = _waiting!.NotifiedNames; }  // keep who was rung
                _waiting = dto;
                // Any status other than the four handled ones just stores the fresh row and
                // re-renders, and polling continues.
                switch (dto.Status)
                {
                    case "Approved":
                        StopWaiting(cancelOnServer: false);
                        // A phone approval yields an outcome with no real PIN: EnteredPin carries
                        // approval:{id} and ServerVerified is true. Missing decider id and name
                        // fall back to an empty string and Manager.
                        Ui.ResolveManagerAuth(new ManagerAuthOutcome(
                            new ManagerAuthResult(dto.DecidedById ?? "", dto.DecidedByName ?? "Manager", "Manager", ""),
                            EnteredPin: $"approval:{dto.Id}", ServerVerified: true));
                        Ui.Success($"Approved by {dto.DecidedByName} on their phone");
                        break;
                    case "Declined":
                        // A decline ends the watch but keeps the dialog open with the reason
                        // shown; the request stays pending for another try.
                        StopWaiting(cancelOnServer: false);
                        _error = $"Declined by {dto.DecidedByName}: {dto.DeclineReason}";
                        break;
                    case "Expired":
                    case "Cancelled":
                        StopWaiting(cancelOnServer: false);
                        _error = "Nobody answered in time. Ask again, or enter a PIN.";
                        break;
                }
                StateHasChanged();
            });
        }
    }

    private void CancelRequest()
    {
        StopWaiting(cancelOnServer: true);
        StateHasChanged();
    }

    private void UsePinInstead()
    {
        StopWaiting(cancelOnServer: true);
        StateHasChanged();
    }

    /// <summary>
    /// Clears _waiting before cancelling, so the next render shows the pin pad, and the poll loop's
    /// id check rejects any late result. The server cancel only runs when asked for and an approval
    /// was actually outstanding.
    /// </summary>
    private void StopWaiting(bool cancelOnServer)
    {
        var w = _waiting;
        _waiting = null;
        _poll?.Cancel();
        _poll = null;
        if (cancelOnServer && w is not null)
        {
            // Fire-and-forget — they may have already decided, in which case this is a harmless no-op.
            _ = Task.Run(async () => { try { await Approvals.CancelAsync(w.Id); } catch { } });
        }
    }

    /// <summary>
    /// Used for both the close button and the modal's OnClose; it resolves the pending request with
    /// null after cancelling any phone ask.
    /// </summary>
    private void Cancel()
    {
        StopWaiting(cancelOnServer: true);
        Ui.ResolveManagerAuth(null);
    }

    /// <summary>
    /// Joins all but the last name with commas and adds the last with and: a list of A, B and C
    /// yields "A, B and C"; an empty list yields "the managers".
    /// </summary>
    private static string Names(ApprovalDto a) => a.NotifiedNames.Count switch
    {
        0 => "the managers",
        1 => a.NotifiedNames[0],
        _ => string.Join(", ", a.NotifiedNames.Take(a.NotifiedNames.Count - 1)) + " and " + a.NotifiedNames[^1],
    };

    private static string Elapsed(ApprovalDto a)
    {
        // Clamped at zero so a CreatedAt ahead of the local clock shows 0s. For example, 42
        // seconds renders "42s" and 75 seconds renders "1m 15s".
        var s = (int)Math.Max(0, (DateTime.UtcNow - a.CreatedAt).TotalSeconds);
        return s < 60 ? $"{s}s" : $"{s / 60}m {s % 60:00}s";
    }

    private static string Remaining(ApprovalDto a)
    {
        // Minutes and zero-padded seconds, clamped at zero once expired: 125 seconds renders
        // "2:05".
        var s = (int)Math.Max(0, (a.ExpiresAt - DateTime.UtcNow).TotalSeconds);
        return $"{s / 60}:{s % 60:00}";
    }

    public void Dispose()
    {
        Ui.OnChange -= Refresh;
        // Disposal also cancels any outstanding phone ask on the server, so a manager is not left
        // with a request nobody is watching.
        StopWaiting(cancelOnServer: true);
    }
}
