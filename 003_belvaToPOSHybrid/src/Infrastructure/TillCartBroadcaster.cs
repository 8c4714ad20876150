/*
 * Builds a snapshot of the cart, cashier, register and last sale, and sends it through
 * PosHubService. A send happens when the cart changes, when a sale completes, and on every hub
 * state change while the hub is connected. Cart changes are debounced so that a burst sends one
 * snapshot, while a sale publishes at once. The snapshot state is "cart" when there are items,
 * "paid" while a recent sale is held, and "idle" otherwise. SetLastTransactionId must run before
 * OnSaleCompleted fires, or the sale goes out with an empty id.
 */
using System.Linq;
using belvaTo.POS.Hybrid.Infrastructure.SignalR;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.POS.Hybrid.Shared.Pos;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Publishes the till's live cart as a snapshot so a second screen
/// (customer display or queue monitor) can mirror it. Listens to cart and
/// sale changes, debounces bursts, and re-sends the current snapshot
/// whenever this device's second-screen hub (re)connects.
/// </summary>
public sealed class TillCartBroadcaster : IDisposable
{
    private readonly CartState _cart;
    private readonly PosUiService _ui;
    private readonly UserSession _session;
    private readonly PosHubService _hub;
    private System.Threading.CancellationTokenSource? _debounce;
    private TillSaleDto? _lastSale;
    private string? _lastTxId;

    public TillCartBroadcaster(CartState cart, PosUiService ui,
        UserSession session, PosHubService hub)
    {
        _cart = cart; _ui = ui; _session = session; _hub = hub;
        _cart.OnChange += OnCartChanged;
        _ui.OnSaleCompleted += OnSale;
        // Firing on each connected state change means a reconnect restores the mirrored cart on
        // the second screen.
        _hub.StateChanged += () => { if (_hub.IsConnected) _ = PublishAsync(); };
    }

    /// <summary>Called after a sale lands with its id.</summary>
    public void SetLastTransactionId(string id) => _lastTxId = id;

    private void OnCartChanged()
    {
        // Each change cancels the previous pending delay. Example: changes at 0, 100 and 200 ms
        // give a single publish at about 450 ms.
        _debounce?.Cancel();
        var cts = _debounce = new System.Threading.CancellationTokenSource();
        _ = Task.Delay(250, cts.Token).ContinueWith(t =>
        {
            if (!t.IsCanceled) _ = PublishAsync();
        }, TaskScheduler.Default);
    }

    private void OnSale(PosUiService.SaleSummary s)
    {
        _lastSale = new TillSaleDto
        {
            TransactionId = _lastTxId ?? "",
            TransactionNumber = s.TransactionNumber,
            Total = s.Total,
            Method = s.Method,
            Change = s.Change,
            At = s.At.ToUniversalTime()
        };
        _ = PublishAsync();
        // Display monitor shows "paid" briefly, then returns to idle/cart state.
        var sale = _lastSale;
        // After 15 s the held sale is cleared only if no newer sale has replaced it. The reference
        // check stops an older timer from wiping a later sale's paid state. A publish follows only
        // when the cart is still empty, because a non-empty cart is already shown as "cart".
        _ = Task.Delay(15000).ContinueWith(_ =>
        {
            if (!ReferenceEquals(_lastSale, sale)) return;
            _lastSale = null;
            if (_cart.IsEmpty) _ = PublishAsync();
        });
    }

    public Task PublishAsync() => _hub.PublishCartAsync(Snapshot());

    public TillCartSnapshotDto Snapshot()
    {
        // When a drawer is open, this uses the active register name, falling back to REG-01;
        // otherwise it uses the device model.
        var reg = _session.ActiveDrawerId != null
            ? (_session.ActiveRegister ?? "REG-01")
            : TillPlatform.DeviceModel;
        // LastSale is sent only when the cart is empty, so a new sale in progress hides the
        // previous receipt.
        return new TillCartSnapshotDto
        {
            ShopId = _session.ShopId ?? "",
            CashierName = _session.FullName ?? _session.Username ?? "",
            RegisterName = reg,
            State = !_cart.IsEmpty ? "cart" : (_lastSale != null ? "paid" : "idle"),
            Items = _cart.Items.Select(i => new TillCartLineDto
            {
                ProductName = i.ProductName,
                Quantity = i.Quantity,
                UnitPrice = i.UnitPrice,
                Discount = i.DiscountAmount,
                LineTotal = i.LineTotal
            }).ToList(),
            Subtotal = _cart.Subtotal,
            Tax = _cart.TaxAmount,
            Discount = _cart.DiscountAmount,
            Total = _cart.Total,
            CustomerName = _cart.CustomerName,
            LastSale = _cart.IsEmpty ? _lastSale : null,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void Dispose()
    {
        _cart.OnChange -= OnCartChanged;
        _ui.OnSaleCompleted -= OnSale;
    }
}
