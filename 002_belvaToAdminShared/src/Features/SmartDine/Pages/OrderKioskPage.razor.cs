/*
 * Runs a guest's self-service order for one shop, from browsing the public menu through checkout,
 * payment and live tracking. All progress lives in the component's fields, with _step naming the
 * current stage: the menu fills _cart, GoToInfo fetches a wait prediction and upsell suggestions,
 * GoToReview requires a name, and PlaceOrder sends the cart and moves on to payment. Paying at the
 * counter reloads the page with a track query. OnInitializedAsync then loads that order and
 * subscribes to the shop's hub group for status pushes.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using System.Text;
using System.Text.Json;

namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

public partial class OrderKioskPage : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Identifies the shop in every service call, in the URLs built below and in the hub group that
    /// is joined.
    /// </summary>
    [Parameter] public string ShopId { get; set; } = "";
    /// <summary>
    /// A table number read from the query string; once copied into _tableNumber at init, it
    /// overrides anything typed into _tableInput.
    /// </summary>
    [Parameter, SupplyParameterFromQuery] public string? Table { get; set; }
    /// <summary>
    /// An order id from the query; when it resolves, the page opens straight on the tracker and
    /// skips the menu.
    /// </summary>
    [Parameter, SupplyParameterFromQuery] public string? Track { get; set; }

    [Inject] private ISmartDineService SmartDine { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    private Step _step;

    private bool _menuLoading = true;
    private SmartDineMenuDto? _menu;
    private List<SmartDineItemDto> _cart = [];
    private List<SmartDineMenuItemDto> _upsell = [];
    private string? _selectedCat;

    private string _customerName = "";
    private string _phone = "";
    private string _tableInput = "";
    private string? _tableNumber;
    private string _specialInstructions = "";

    private string? _error;
    private bool _placing;

    private SmartDineOrderDto? _placedOrder;
    private SmartDineWaitPrediction? _wait;

    private HubConnection? _hub;

    private string? _paymentError;
    private bool _paying;

    // ─── Helpers ─────────────────────────────────────────────────────────────

    // Region-aware controls: EFT / SnapScan only appear where the site's country allows them.
    // Pay at the counter is always offered.
    private bool Here(string feature) => CountryFeatures.Allows(feature, _menu?.CountryIsoCode);

    /// <summary>
    /// Picks the plural from the count: 1 gives "1 item", while 0 or 3 give "0 items" and "3
    /// items".
    /// </summary>
    private static string ItemsLabel(int n) => $"{n} item{(n == 1 ? "" : "s")}";

    /// <summary>
    /// The four tracker stages in display order; StageIndex maps an order status onto a position in
    /// this array.
    /// </summary>
    private static readonly (string key, string icon, string label)[] Stages =
    [
        ("Pending",   "📋", "Received"),
        ("Preparing", "👨‍🍳", "Preparing"),
        ("InOven",    "🔥", "In the oven"),
        ("Ready",     "✅", "Ready"),
    ];

    /// <summary>
    /// Statuses without a stage of their own share a neighbour: "Accepted" shows as Received (0),
    /// "Collected" shows as Ready (3), and any unknown status falls back to 0.
    /// </summary>
    private static int StageIndex(string s) => s switch
    {
        "Pending" => 0,
        "Accepted" => 0,
        "Preparing" => 1,
        "InOven" => 2,
        "Ready" => 3,
        "Collected" => 3,
        _ => 0,
    };

    // ─── Init ────────────────────────────────────────────────────────────────

    protected override async Task OnInitializedAsync()
    {
        _tableNumber = Table;

        if (!string.IsNullOrEmpty(Track))
        {
            _placedOrder = await SmartDine.TrackOrderAsync(Track);
            // An unknown or expired id gives null, so the guest lands on a fresh menu instead of
            // an empty tracker.
            if (_placedOrder is not null)
            {
                _step = Step.Tracker;
                await ConnectHubAsync();
                return;
            }
        }

        await LoadMenuAsync();
    }

    private async Task LoadMenuAsync()
    {
        // The flag stays true while the fetch is in flight, so the loading view shows again when
        // ReorderAsync calls this.
        _menuLoading = true;
        _menu = await SmartDine.GetPublicMenuAsync(ShopId);
        _menuLoading = false;
    }

    // ─── Menu ────────────────────────────────────────────────────────────────

    private IEnumerable<SmartDineMenuItemDto> VisibleItems
    {
        get
        {
            // A category id that matches nothing gives an empty list rather than every item.
            if (_selectedCat is not null)
                return _menu?.Categories.FirstOrDefault(c => c.Id == _selectedCat)?.Items
                    ?? [];
            return _menu?.Categories.SelectMany(c => c.Items) ?? [];
        }
    }

    private void AddItem(SmartDineMenuItemDto item)
    {
        if (!item.IsAvailable) return;
        // Lines are merged by ProductId: adding a 40.00 item twice gives one line with Quantity 2
        // and LineTotal 80.00, not two lines.
        var existing = _cart.FirstOrDefault(c => c.ProductId == item.Id);
        if (existing is not null)
        {
            existing.Quantity++;
            existing.LineTotal = existing.UnitPrice * existing.Quantity;
            return;
        }
        // New lines default to the "Regular" size, and the category name is looked up from
        // whichever category holds the item, or left empty.
        _cart.Add(new SmartDineItemDto
        {
            ProductId = item.Id,
            ProductName = item.Name,
            ImageUrl = item.ImageUrl,
            Quantity = 1,
            UnitPrice = item.Price,
            LineTotal = item.Price,
            Size = "Regular",
            CategoryName = _menu?.Categories.FirstOrDefault(c => c.Items.Any(i => i.Id == item.Id))?.Name ?? "",
        });
    }

    private void IncrQty(SmartDineItemDto item)
    {
        item.Quantity++;
        item.LineTotal = item.UnitPrice * item.Quantity;
    }

    private void DecrQty(SmartDineItemDto item)
    {
        item.Quantity--;
        // Dropping to zero removes the line, so the cart never keeps a line with zero or negative
        // quantity.
        if (item.Quantity <= 0) { _cart.Remove(item); return; }
        item.LineTotal = item.UnitPrice * item.Quantity;
    }

    // ─── Steps ───────────────────────────────────────────────────────────────

    private async Task GoToInfo()
    {
        _error = null;
        _wait = await SmartDine.PredictWaitTimeAsync(ShopId, _cart);
        _upsell = (await SmartDine.GetUpsellSuggestionsAsync(ShopId, _cart.Select(i => i.ProductId).ToList()))
            .ToList();
        // The upsell step is shown only when the service returns at least one suggestion;
        // otherwise it goes straight to the details form.
        _step = _upsell.Any() ? Step.Upsell : Step.Info;
    }

    private void AddUpsellItem(SmartDineMenuItemDto item)
    {
        AddItem(item);
        // The wait is re-predicted without awaiting, so the step changes at once. The continuation
        // runs off the render context, so it re-renders through InvokeAsync.
        _ = SmartDine.PredictWaitTimeAsync(ShopId, _cart)
                     .ContinueWith(t => { _wait = t.Result; InvokeAsync(StateHasChanged); });
        _step = Step.Info;
    }

    private void GoToReview()
    {
        _error = null;
        // A name is the only required field; a name made only of whitespace is rejected here too.
        if (string.IsNullOrWhiteSpace(_customerName))
        {
            _error = "Please enter your name.";
            return;
        }
        _step = Step.Review;
    }

    private async Task PlaceOrder()
    {
        _error = null;
        _placing = true;

        // The table from the QR wins; otherwise the trimmed input is used, so "  12 " becomes "12"
        // and a blank field becomes null.
        var table = _tableNumber ?? (_tableInput.Trim() is { Length: > 0 } t ? t : null);

        // Optional fields are trimmed and sent as null when blank. The err value from the service
        // decides failure, not a null order.
        var (order, err) = await SmartDine.PlaceOrderAsync(new PlaceSmartDineOrderRequest(
            ShopId,
            _customerName.Trim(),
            _phone.Trim() is { Length: > 0 } ph ? ph : null,
            table,
            _cart,
            _specialInstructions.Trim() is { Length: > 0 } ins ? ins : null,
            "QR"));

        // Cleared before the error check, so the place button is released whether the order
        // succeeds or fails.
        _placing = false;

        if (err is not null) { _error = err; return; }

        _placedOrder = order!;
        // The guest chooses how to pay next; paying at the counter then reloads the page on the
        // order's tracker.
        _step = Step.Payment;
    }

    private async Task PayWith(string method)
    {
        _paying = true;
        _paymentError = null;
        try
        {
            var amount = _placedOrder?.TotalAmount ?? 0m;
            // Example: order number 42 with an Id starting "abcdef12" gives "SD-42-abcdef12". An
            // Id shorter than eight characters throws here, and the catch reports it.
            var reference = $"SD-{_placedOrder!.OrderNumber}-{_placedOrder.Id[..8]}";

            if (method == "Ozow")
            {
                var http = new System.Net.Http.HttpClient();
                var ozowReq = System.Text.Json.JsonSerializer.Serialize(new {
                    shopId       = ShopId,
                    reference,
                    amount,
                    customerName = _placedOrder.CustomerName,
                });
                var ozowContent = new System.Net.Http.StringContent(
                    ozowReq, System.Text.Encoding.UTF8, "application/json");
                // The body is posted to an endpoint on this app's own host, with the path resolved
                // against the current base URI.
                var response = await http.PostAsync(Nav.ToAbsoluteUri("/api/v1/ozow/kiosk/initiate"), ozowContent);
                var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // The reply must hold data.paymentUrl. When it is present, the browser leaves for
                // that page; any other shape shows the EFT message.
                if (json.RootElement.TryGetProperty("data", out var data)
                    && data.TryGetProperty("paymentUrl", out var urlEl))
                {
                    await JS.InvokeVoidAsync("window.location.assign", urlEl.GetString());
                }
                else
                {
                    _paymentError = "We couldn't start the EFT payment. Please try another option or pay at the counter.";
                }
            }
            else if (method == "SnapScan")
            {
                // The amount is formatted with the invariant culture, so 125.5 always travels as
                // "125.50", with a dot, whatever the guest's locale.
                var url = $"/order/{ShopId}/pay/snapscan?orderId={_placedOrder.Id}&amount={amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
                Nav.NavigateTo(url, forceLoad: false);
            }
        }
        catch (Exception ex)
        {
            // HTTP, JSON parsing and navigation exceptions all end here as a message, and the
            // finally block releases the pay buttons.
            _paymentError = $"Payment failed: {UserMessages.ToUserMessage(ex)}";
        }
        finally { _paying = false; }
    }

    private void PayAtCounter()
    {
        _step = Step.Tracker;
        // A full reload restarts the component, so OnInitializedAsync picks up the track query,
        // reloads the order and connects the hub.
        Nav.NavigateTo($"/order/{ShopId}?track={_placedOrder!.Id}", forceLoad: true);
    }

    private async Task ConnectHubAsync()
    {
        _hub = new HubConnectionBuilder()
            .WithUrl(Nav.ToAbsoluteUri("/hubs/smart-dine"))
            .WithAutomaticReconnect()
            .Build();

        // The shop group carries events for every order in the shop, so only a payload whose Id
        // matches the tracked order replaces it.
        _hub.On<string, string>("ReceiveDineEvent", async (_, json) =>
        {
            try
            {
                var updated = System.Text.Json.JsonSerializer.Deserialize<SmartDineOrderDto>(json);
                if (updated?.Id == _placedOrder?.Id)
                {
                    _placedOrder = updated;
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch { /* ignore parse errors */ }
        });
        // A reconnect brings a new connection id, so the shop's group is joined again.
        _hub.Reconnected += _ => _hub!.SendAsync("JoinShop", ShopId);

        await _hub.StartAsync();
        // The group is joined only after StartAsync completes, because a send needs an open
        // connection.
        await _hub.SendAsync("JoinShop", ShopId);
    }

    private async Task ReorderAsync()
    {
        _cart.Clear();
        // The name, phone and notes are cleared, but the table number from the QR is kept for the
        // next order; the tracker was loaded without it, so it is read from the order just placed.
        var table = Table ?? _placedOrder?.TableNumber;
        _customerName = _phone = _specialInstructions = "";
        _placedOrder = null;
        _step = Step.Menu;
        // The reload resets the page from the URL; an escaped table such as "A 1" travels as
        // "A%201".
        Nav.NavigateTo(table is null ? $"/order/{ShopId}" : $"/order/{ShopId}?table={Uri.EscapeDataString(table)}", forceLoad: true);
        await LoadMenuAsync();
    }

    private string GetRemainingTime()
    {
        // Example: 5.7 minutes left shows "~5 min" because of the cast, 30 seconds shows "Less
        // than a minute", and a past time shows "Any moment now…".
        if (_placedOrder?.PromisedReadyAt is null) return "A few minutes";
        var remaining = (_placedOrder.PromisedReadyAt.Value - DateTime.UtcNow);
        if (remaining.TotalSeconds < 0) return "Any moment now…";
        if (remaining.TotalMinutes < 1) return "Less than a minute";
        return $"~{(int)remaining.TotalMinutes} min";
    }

    public async ValueTask DisposeAsync()
    {
        // Closes the tracker's connection when the page goes away; pages that never reached
        // tracking have no hub to close.
        if (_hub is not null) await _hub.DisposeAsync();
    }
}
