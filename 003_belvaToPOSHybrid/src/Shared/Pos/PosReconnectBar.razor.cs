/*
 * Offers an offline-signed-in cashier a way to reauthenticate online once connectivity returns. A
 * status bar appears only while the session is authenticated, offline-mode and the app is online,
 * and its button opens a dialog that takes a PIN or password. Submitting classifies the secret,
 * rejects one the device's offline store links to a different user, and then tries a real login.
 * The login counts as success only if the session stops being offline afterwards. The component
 * subscribes to session and app-state change events so the bar appears and disappears on its own,
 * and Dispose removes those subscriptions.
 */
using System.Linq;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Implementations;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace belvaTo.POS.Hybrid.Shared.Pos;

// Shown when the device is back online but the session is still an offline one: the cashier
// confirms it's them — PIN or password — so the queued sales can sync.
public class PosReconnectBar : ComponentBase, IDisposable {
    [Inject] private PosUiService Ui { get; set; } = null!;
    [Inject] private IStorageService Storage { get; set; } = null!;
    [Inject] private IOfflineCredentialStore Offline { get; set; } = null!;
    [Inject] private IAuthService Auth { get; set; } = null!;
    [Inject] private AppState AppState { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;

    /// <summary>
    /// _open is separate from the bar's visibility, so an open dialog stays up even if the bar's
    /// conditions stop holding.
    /// </summary>
    private bool _open, _busy;
    private string _secret = "";
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder) {
        // All three must hold. An online session, or a device still offline, shows no bar.
        if (Session.IsAuthenticated && Session.IsOfflineSession && AppState.IsOnline) {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "pos-reconnect");
            builder.AddAttribute(2, "role", "status");
            Icon(builder, 3, "wifi", 16);
            builder.AddMarkupContent(6, "<span class=\"grow\">Back online — confirm it's you to sync your sales.</span> ");
            builder.OpenElement(7, "button");
            builder.AddAttribute(8, "type", "button");
            builder.AddAttribute(9, "class", "pos-btn pos-btn--sm pos-btn--primary");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = true));
            builder.AddContent(11, "Reconnect");
            builder.CloseElement();
            builder.CloseElement();
        }
        // Rendered outside the bar's condition, which is why the dialog outlives the bar.
        if (_open) {
            builder.OpenComponent<PosModal>(12);
            builder.AddComponentParameter(13, "Size", "sm");
            builder.AddComponentParameter(14, "OnClose", EventCallback.Factory.Create(this, () => _open = false));
            builder.AddComponentParameter(15, "AriaLabel", "Reconnect");
            builder.AddAttribute(16, "ChildContent", (RenderFragment)RenderDialog);
            builder.CloseComponent();
        }
    }

    private void RenderDialog(RenderTreeBuilder b) {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "pos-modal__head");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "pos-iconbox pos-iconbox--40 pos-iconbox--round pos-iconbox--cream");
        Icon(b, 4, "wifi", 18);
        b.CloseElement();
        b.OpenElement(7, "div");
        b.AddMarkupContent(8, "<div class=\"pos-modal__title\">Reconnect</div>");
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "pos-modal__sub");
        b.AddContent(11, Session.FullName);
        b.AddContent(12, " — your PIN or password");
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(13, "button");
        b.AddAttribute(14, "type", "button");
        b.AddAttribute(15, "class", "pos-iconbtn pos-iconbtn--sm pos-modal__close");
        b.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        b.AddAttribute(17, "aria-label", "Close");
        Icon(b, 18, "x", 14);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "mt-3");
        b.OpenComponent<PosPasswordInput>(23);
        b.AddComponentParameter(24, "OnKeyDown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
        b.AddComponentParameter(25, "Placeholder", "PIN or password");
        b.AddComponentParameter(26, "AriaLabel", "PIN or password");
        b.AddComponentParameter(27, "Value", _secret);
        // Each edit updates _secret, and the next render re-evaluates whether the Reconnect button
        // is enabled.
        b.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _secret = value));
        b.CloseComponent();
        b.CloseElement();

        if (_error != null) {
            b.OpenElement(29, "div");
            b.AddAttribute(30, "class", "pos-alert pos-alert--danger mt-2");
            b.AddAttribute(31, "role", "alert");
            b.AddContent(32, _error);
            b.CloseElement();
        }

        b.OpenElement(33, "button");
        b.AddAttribute(34, "type", "button");
        b.AddAttribute(35, "class", "pos-btn pos-btn--primary pos-btn--lg pos-btn--block mt-3 " + (_busy ? "pos-btn--loading" : ""));
        // Disabled while a request runs or the input is blank or whitespace.
        b.AddAttribute(36, "disabled", _busy || string.IsNullOrWhiteSpace(_secret));
        b.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReconnectAsync));
        b.AddContent(38, "Reconnect");
        b.CloseElement();
    }

    private static void Icon(RenderTreeBuilder b, int seq, string name, int size) {
        b.OpenComponent<PosIcon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    // 4–6 digits is a PIN. The typed secret decides the path, so there is no toggle to get wrong.
    private async Task ReconnectAsync() {
        // Repeats the button's disabled rule because Enter reaches this method without going
        // through the button.
        if (_busy || string.IsNullOrWhiteSpace(_secret)) return;
        _busy = true; _error = null;
        try {
            // The shift's store, or else the store this device was paired with.
            var userId = Session.UserId;
            // Uses the session's shop, then the stored device shop, then an empty string if
            // neither exists.
            var shopId = Session.ShopId
                ?? await Storage.GetAsync("pos_device_shop_id") ?? "";
            // Only all-digit input of 4 to 6 characters counts as a PIN. For example, "4821" is a
            // PIN, while "1234567" (seven digits) and "12a4" go down the password path.
            var isPin = _secret.All(char.IsDigit) && _secret.Length is >= 4 and <= 6;

            // A PIN or password this device knows for someone else is refused.
            var known = isPin
                ? await Offline.TryPinAsync(shopId, _secret)
                : await Offline.TryPasswordAsync(shopId, Session.Username ?? "", _secret);
            // Refuses only when the offline store names a user other than the session's. No match,
            // or a match for this same user, continues to the online login.
            if (known?.User?.Id is { } knownUser && knownUser != userId) {
                _error = "That's someone else's PIN. Enter your own.";
                return;
            }

            var (ok, message) = isPin
                ? await Auth.LoginWithPinAsync(_secret, shopId)
                : await Auth.LoginAsync(Session.Username ?? "", _secret, true);
            // A successful login that leaves the session offline is not treated as reconnected.
            // The success branch also clears the secret and closes the dialog.
            if (ok && !Session.IsOfflineSession) {
                _open = false; _secret = "";
                Ui.Success("Reconnected — your sales are syncing");
            } else {
                _error = !ok ? message ?? "That PIN or password isn't right."
                    // Signed in but still an offline session — that doesn't mean the password was wrong.
                    : "Still can't reach the iNdex server. Keep selling — try again in a minute.";
            }
        } catch (Exception ex) {
            // Any exception becomes a user-facing message in the dialog instead of escaping the
            // click handler.
            _error = UserMessages.ToUserMessage(ex);
        } finally {
            // Runs on every exit, including the early return for someone else's PIN, so the button
            // never stays stuck in the loading state.
            _busy = false;
        }
    }

    private async Task OnKey(KeyboardEventArgs e) {
        // Enter submits through the same guarded path as the button.
        if (e.Key == "Enter") await ReconnectAsync();
    }

    /// <summary>
    /// These subscriptions let the bar react to sign-in and connectivity changes made elsewhere,
    /// not only to this component's own events.
    /// </summary>
    protected override void OnInitialized() {
        Session.OnChange += Refresh;
        AppState.OnChange += Refresh;
    }
    /// <summary>
    /// Goes through InvokeAsync so the rerender runs on the component's dispatcher whichever thread
    /// raised the event.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes both handlers, so the shared Session and AppState no longer hold this component
    /// after it is disposed.
    /// </summary>
    public void Dispose() {
        Session.OnChange -= Refresh;
        AppState.OnChange -= Refresh;
    }
}
