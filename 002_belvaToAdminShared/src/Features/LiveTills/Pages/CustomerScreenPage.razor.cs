/*
 * Mirrors one till's customer-facing display and lets staff open the receipt of that till's last
 * sale. Cart snapshots for the routed till arrive from the hub service and are kept in `_t`. Each
 * render picks one of three views from `_t`: a welcome screen, a thank-you screen with any change
 * due, or the item list with totals. A 30-second timer re-renders the page so the header clock
 * moves. The Receipt button turns the sale's client-side transaction id into a server id, loads
 * the raw receipt (asking the server to generate it once if it is not there), maps the JSON into a
 * `ReceiptDto` and shows it in a preview dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Admin.Shared.Shared.Layouts;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Features.Workforce;

namespace belvaTo.Admin.Shared.Features.LiveTills.Pages;

/// <summary>
/// The page uses `EmptyLayout`, and `TillId` is bound from the `{TillId}` route segment.
/// </summary>
[Layout(typeof(EmptyLayout))]
[Route("/admin/live-tills/{TillId}/screen")]
public class CustomerScreenPage : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService Dialogs { get; set; } = default!;
    [Inject] private ITransactionApi Transactions { get; set; } = default!;
    [Inject] private IReceiptApi ReceiptApi { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private AdminHubService Hub { get; set; } = default!;

    /// <summary>The till whose customer display this page mirrors.</summary>
    [Parameter] public string TillId { get; set; } = "";

    /// <summary>
    /// Latest snapshot for this till. It stays null until the initial fetch finds a match or a hub
    /// event for this till arrives, and null renders the waiting/welcome state. It is only replaced
    /// inside `InvokeAsync`, so renders never see a half-applied update.
    /// </summary>
    private TillCartSnapshotDto? _t;
    /// <summary>
    /// Fires only to re-render so the header clock advances. It does not reload any data.
    /// </summary>
    private System.Threading.Timer? _clock;

    /// <summary>
    /// Emitted as raw markup at the top of every render. It defines the `cs-*` classes used by the
    /// elements below.
    /// </summary>
    private const string ScreenStyles = "<style>\n    .cs-root { min-height: 100vh; display: flex; flex-direction: column; background: #0F1F3D; color: #fff; font-family: Inter, Roboto, Arial, sans-serif; }\n    .cs-head { display: flex; justify-content: space-between; align-items: center; padding: 20px 28px; border-bottom: 1px solid rgba(255,255,255,.12); }\n    .cs-shop { font-size: 26px; font-weight: 800; letter-spacing: -.01em; }\n    .cs-sub { color: #C9D2E3; font-size: 15px; }\n    .cs-body { flex: 1; padding: 20px 28px; display: flex; flex-direction: column; gap: 10px; overflow: auto; }\n    .cs-line { display: flex; align-items: center; gap: 16px; background: rgba(255,255,255,.06); border-radius: 14px; padding: 14px 18px; }\n    .cs-line .n { font-size: 20px; font-weight: 600; }\n    .cs-line .q { color: #C9D2E3; font-size: 15px; }\n    .cs-line .t { margin-left: auto; font-size: 22px; font-weight: 800; font-variant-numeric: tabular-nums; }\n    .cs-foot { padding: 18px 28px; background: rgba(255,255,255,.05); border-top: 1px solid rgba(255,255,255,.12); }\n    .cs-row { display: flex; justify-content: space-between; color: #C9D2E3; font-size: 17px; font-variant-numeric: tabular-nums; padding: 2px 0; }\n    .cs-total { display: flex; justify-content: space-between; font-size: 42px; font-weight: 900; letter-spacing: -.02em; border-top: 1px dashed rgba(255,255,255,.25); padding-top: 12px; margin-top: 8px; font-variant-numeric: tabular-nums; }\n    .cs-total b { color: #E8A33D; }\n    .cs-center { flex: 1; display: flex; flex-direction: column; align-items: center; justify-content: center; text-align: center; padding: 40px; }\n    .cs-big { font-size: 38px; font-weight: 800; margin-top: 18px; }\n    .cs-change { margin-top: 20px; background: #E8A33D; color: #0F1F3D; border-radius: 16px; padding: 16px 28px; font-size: 32px; font-weight: 900; }\n    .cs-tools { position: fixed; right: 14px; bottom: 14px; display: flex; gap: 8px; opacity: .85; }\n</style>\n\n";

    /// <summary>
    /// SVG path markup given to `MudIcon`'s `Icon` parameter in the paid view.
    /// </summary>
    private const string PaidIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zM9.29 16.29 5.7 12.7c-.39-.39-.39-1.02 0-1.41.39-.39 1.02-.39 1.41 0L10 14.17l6.88-6.88c.39-.39 1.02-.39 1.41 0 .39.39.39 1.02 0 1.41l-7.59 7.59c-.38.39-1.02.39-1.41 0z\"/>";

    /// <summary>
    /// SVG path markup used as the Receipt button's start icon.
    /// </summary>
    private const string ReceiptIcon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M21 2.21c-.13 0-.26.05-.35.15l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.79-.79c-.2-.2-.51-.2-.71 0l-.79.79c-.2.2-.51.2-.71 0l-.8-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.2-.2-.51-.2-.71 0l-.79.8c-.2.2-.51.2-.71 0l-.79-.8c-.09-.09-.22-.14-.35-.14V21.8c.13 0 .26-.05.35-.15l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.2.2.51.2.71 0l.79-.79c.2-.2.51-.2.71 0l.79.79c.1.1.23.15.35.15V2.21zM17 17H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1zm0-4H7c-.55 0-1-.45-1-1s.45-1 1-1h10c.55 0 1 .45 1 1s-.45 1-1 1z\"/>";

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor's diff uses to match nodes between renders.
    /// When editing, keep each one constant for its position and never reuse one within this
    /// method, or updates can patch the wrong element.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(cb => cb.AddMarkupContent(2, "Customer screen — iNdex")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.AddMarkupContent(4, ScreenStyles);

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "cs-root");

        // Header: shop name, cashier and clock
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "cs-head");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "cs-shop");
        // Falls back to a fixed name when the session has no shop name.
        builder.AddContent(12, Session.ShopName ?? "belvaTo");
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "cs-sub");
        // The cashier name only appears once a snapshot exists.
        builder.AddContent(15, _t is null ? "Waiting for the till…" : "Served by " + _t.CashierName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "cs-sub");
        // Local time, refreshed only when a render happens, so with no cart activity it can lag by
        // up to 30 seconds.
        builder.AddContent(19, DateTime.Now.ToString("ddd d MMM · HH:mm"));
        builder.CloseElement();
        builder.CloseElement();

        // The view is chosen by state. A null snapshot or "idle" gives the welcome view. "paid"
        // with a `LastSale` gives the thank-you view. Every other case, including "paid" with a
        // null `LastSale`, falls through to the item list.
        if (_t is null || _t.State == "idle")
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "cs-center");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "cs-big");
            builder.AddContent(24, "Welcome to ");
            builder.AddContent(25, Session.ShopName ?? "our shop");
            builder.CloseElement();
            builder.AddMarkupContent(26, "<div class=\"cs-sub\" style=\"font-size:20px;margin-top:8px\">Your items will appear here</div>");
            builder.CloseElement();
        }
        else if (_t.State == "paid" && _t.LastSale is not null)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "cs-center");
            builder.OpenComponent<MudIcon>(29);
            builder.AddComponentParameter(30, "Icon", PaidIcon);
            builder.AddComponentParameter(31, "Style", "font-size:88px;color:#34D399");
            builder.CloseComponent();
            builder.AddMarkupContent(32, "\n            ");
            builder.AddMarkupContent(33, "<div class=\"cs-big\">Thank you!</div>\n            ");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "cs-sub");
            builder.AddAttribute(36, "style", "font-size:22px;margin-top:6px");
            builder.AddContent(37, "Paid ");
            builder.AddContent(38, Wf.R(_t.LastSale.Total));
            builder.AddMarkupContent(39, " · ");
            builder.AddContent(40, _t.LastSale.Method);
            builder.CloseElement();
            // The change panel is hidden when the payment was exact, i.e. when `Change` is 0.
            if (_t.LastSale.Change > 0)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "cs-change");
                builder.AddContent(43, "Your change ");
                builder.AddContent(44, Wf.R(_t.LastSale.Change));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "cs-body");
            // Lines are shown in the order the snapshot lists them. Nothing here recomputes line
            // totals.
            foreach (var c in _t.Items)
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "cs-line");
                builder.OpenElement(49, "div");
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "n");
                builder.AddContent(52, c.ProductName);
                builder.CloseElement();
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "q");
                builder.AddContent(55, c.Quantity);
                builder.AddMarkupContent(56, " × ");
                builder.AddContent(57, Wf.R(c.UnitPrice));
                // An empty string is still added when there is no discount, so the content at
                // sequence 58 is present on every render.
                builder.AddContent(58, c.Discount > 0 ? " · less " + Wf.R(c.Discount) : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "t");
                builder.AddContent(61, Wf.R(c.LineTotal));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n        ");

            // Subtotal, VAT, discount and total are all displayed straight from the snapshot and
            // are not derived from the lines.
            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "cs-foot");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "cs-row");
            builder.AddMarkupContent(67, "<span>Subtotal</span>");
            builder.OpenElement(68, "span");
            builder.AddContent(69, Wf.R(_t.Subtotal));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n            ");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "cs-row");
            builder.AddMarkupContent(73, "<span>VAT</span>");
            builder.OpenElement(74, "span");
            builder.AddContent(75, Wf.R(_t.Tax));
            builder.CloseElement();
            builder.CloseElement();
            // The discount row only appears for a positive snapshot discount.
            if (_t.Discount > 0)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "cs-row");
                builder.AddAttribute(78, "style", "color:#34D399");
                builder.AddMarkupContent(79, "<span>Discount</span>");
                builder.OpenElement(80, "span");
                builder.AddMarkupContent(81, "−");
                builder.AddContent(82, Wf.R(_t.Discount));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "cs-total");
            builder.AddMarkupContent(85, "<span>Total</span>");
            builder.OpenElement(86, "b");
            builder.AddContent(87, Wf.R(_t.Total));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Floating tools: receipt of the last sale and back to the list
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "cs-tools");
        // The button depends only on `LastSale`, so it can appear during the next customer's cart.
        // It then opens the previous sale's receipt.
        if (_t?.LastSale is not null)
        {
            builder.OpenComponent<MudButton>(90);
            builder.AddComponentParameter(91, "Variant", Variant.Filled);
            builder.AddComponentParameter(92, "Color", Color.Tertiary);
            builder.AddComponentParameter(93, "Size", Size.Small);
            builder.AddComponentParameter(94, "StartIcon", ReceiptIcon);
            builder.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowReceipt));
            builder.AddAttribute(96, "ChildContent", (RenderFragment)(cb => cb.AddContent(97, "Receipt")));
            builder.CloseComponent();
        }
        builder.OpenComponent<MudButton>(98);
        builder.AddComponentParameter(99, "Variant", Variant.Outlined);
        builder.AddComponentParameter(100, "Size", Size.Small);
        builder.AddComponentParameter(101, "Style", "color:#C9D2E3;border-color:#C9D2E3");
        // Leaving the page disposes the component, which detaches the hub handler and stops the
        // timer.
        builder.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/admin/live-tills")));
        builder.AddAttribute(103, "ChildContent", (RenderFragment)(cb => cb.AddContent(104, "Back")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The handler is attached before the hub is started and queried, so snapshots pushed during
    /// start-up still reach `OnTill`.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Hub.OnTillCart += OnTill;
        // The first tick is after 30 s, then every 30 s. The callback runs on a pool thread, hence
        // `InvokeAsync` to re-render on the component's dispatcher.
        _clock = new System.Threading.Timer(_ => InvokeAsync(StateHasChanged), null, 30_000, 30_000);
        await Hub.EnsureStartedAsync();
        var list = await Hub.GetTillCartsAsync();
        // If no snapshot matches `TillId`, `_t` stays null and the waiting view is shown.
        _t = list.FirstOrDefault(x => x.TillId == TillId);
    }

    /// <summary>
    /// The hub raises one event for every till, so snapshots for other tills are dropped here. The
    /// handler may run off the renderer thread, so the assignment and re-render are marshalled. The
    /// returned task is discarded.
    /// </summary>
    private void OnTill(TillCartSnapshotDto s)
    {
        if (s.TillId != TillId) return;
        _ = InvokeAsync(() => { _t = s; StateHasChanged(); });
    }

    private async Task ShowReceipt()
    {
        // The button is only rendered with a `LastSale`, but `_t` can change before the click is
        // handled, so this check is repeated.
        if (_t?.LastSale is null) return;

        ReceiptDto? r = null;
        string? serverId = null;
        try
        {
            // `LastSale.TransactionId` is the till's own id. The server record is looked up by it
            // within the session's shop, using "" when `ShopId` is null. An exception or an
            // unsuccessful result leaves `serverId` null.
            var tx = await Transactions.GetByClientIdAsync(_t.LastSale.TransactionId, Session.ShopId ?? "");
            if (tx.Success) serverId = tx.Data?.Id;
        }
        catch { /* not synced yet */ }

        if (serverId != null)
        {
            // The receipt is tried first. If it cannot be loaded, a "Thermal" receipt generation
            // is requested and the load is retried exactly once. A failure in generation is
            // ignored, and the second load decides the outcome.
            r = await LoadReceiptAsync(serverId);
            if (r is null)
            {
                try { await ReceiptApi.GenerateRawAsync(new GenerateReceiptRequest(serverId, "Thermal")); } catch { }
                r = await LoadReceiptAsync(serverId);
            }
        }

        // Reached if the sale was not found on the server or both load attempts returned null.
        if (r is null)
        {
            await Dialogs.ShowMessageBoxAsync("Receipt",
                "The sale has not reached the server yet — try again in a moment.", "OK");
            return;
        }

        // The mapped receipt is passed to the preview dialog through its `Receipt` parameter.
        var p = new DialogParameters<Shared.Dialogs.AdminReceiptPreviewDialog> { { x => x.Receipt, r } };
        await Dialogs.ShowAsync<Shared.Dialogs.AdminReceiptPreviewDialog>("Receipt", p,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true, CloseOnEscapeKey = true });
    }

    /// <summary>
    /// Returns null rather than throwing for any failure: an unsuccessful call, a non-object
    /// payload, or any exception while parsing.
    /// </summary>
    private async Task<ReceiptDto?> LoadReceiptAsync(string serverTransactionId)
    {
        try
        {
            var raw = await ReceiptApi.GetRawByTransactionAsync(serverTransactionId);
            if (!raw.Success || raw.Data.ValueKind != JsonValueKind.Object) return null;
            var e = raw.Data;
            // The receipt body may be wrapped in a "data" property; otherwise the root object is
            // used. `id` and `receiptNumber` are always read from the root `e`, and all other
            // fields are read from `d`.
            var d = e.TryGetProperty("data", out var data) ? data : e;

            var lines = new List<ReceiptLineDto>();
            // Without an "items" array, the receipt has no lines. For each item, a missing or
            // non-integer quantity becomes 1, and missing prices become 0.
            if (d.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var li in items.EnumerateArray())
                    lines.Add(new ReceiptLineDto(Str(li, "productName"),
                        li.TryGetProperty("quantity", out var iq) && iq.TryGetInt32(out var q) ? q : 1,
                        li.TryGetProperty("unitPrice", out var iu) && iu.TryGetDecimal(out var u) ? u : 0,
                        li.TryGetProperty("lineTotal", out var it) && it.TryGetDecimal(out var t) ? t : 0));

            // Reads a decimal field of `d`, giving 0 when it is absent or not numeric.
            decimal Dd(string n) => d.TryGetProperty(n, out var v) && v.TryGetDecimal(out var x) ? x : 0;
            decimal paid = 0;
            // `paid` is the sum of all numeric payment amounts. For example, payments of 10.00 and
            // 5.50 give 15.50. Entries without a numeric "amount" are skipped.
            if (d.TryGetProperty("payments", out var pay) && pay.ValueKind == JsonValueKind.Array)
                foreach (var pe in pay.EnumerateArray())
                    if (pe.TryGetProperty("amount", out var a) && a.TryGetDecimal(out var amt)) paid += amt;

            // A missing or unparseable date falls back to the current UTC time.
            var when = d.TryGetProperty("transactionDate", out var w) && w.TryGetDateTime(out var dt) ? dt : DateTime.UtcNow;
            var cashier = Str(d, "cashierName");
            // A cashier value exactly 24 characters long is replaced with the snapshot's
            // `CashierName`, but only while a snapshot exists.
            if (cashier.Length == 24 && _t is not null) cashier = _t.CashierName;

            return new ReceiptDto(Str(e, "id"), serverTransactionId, Str(e, "receiptNumber"),
                Str(d, "businessName"), cashier, lines,
                Dd("subtotal"), Dd("taxAmount"), Dd("discountAmount"), Dd("totalAmount"),
                paid, Dd("changeGiven"), when);
        }
        catch { return null; }
    }

    /// <summary>
    /// Both the hub subscription and the timer would otherwise outlive the page and keep calling
    /// into a disposed component.
    /// </summary>
    public void Dispose()
    {
        Hub.OnTillCart -= OnTill;
        _clock?.Dispose();
    }

    /// <summary>
    /// Returns the property's string value, or "" when the property is missing, not a string, or
    /// null. A numeric id therefore yields "".
    /// </summary>
    internal static string Str(JsonElement e, string n) =>
        e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
