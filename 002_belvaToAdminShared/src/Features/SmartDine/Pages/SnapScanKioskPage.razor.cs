/*
 * Shows a SnapScan QR code for one order and waits for the payment to be confirmed.
 * OnInitializedAsync checks the query values, creates the session, then starts a 4-second status
 * poll and a SignalR subscription. Both paths lead into ConfirmPaymentAsync, which sets _paid,
 * stops the timer and re-renders. _paid and _closed are shared by timer callbacks, hub handlers
 * and DisposeAsync.
 */
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;

namespace belvaTo.Admin.Shared.Features.SmartDine.Pages;

/// <summary>
/// Customer-facing SnapScan payment page. Shows a large QR code, auto-detects
/// when SnapScan confirms the payment (poll + SignalR + manual fallback),
/// and links back to the order tracker on success.
/// </summary>
public partial class SnapScanKioskPage
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IQrPaymentService QrPayment { get; set; } = default!;
    [Inject] private ISmartDineService SmartDine { get; set; } = default!;

    [Parameter] public string ShopId { get; set; } = "";
    [Parameter, SupplyParameterFromQuery] public string? OrderId { get; set; }
    [Parameter, SupplyParameterFromQuery] public decimal Amount { get; set; }

    private bool _loading = true;
    private bool _closed;
    private bool _paid;
    private string? _error;
    private string? _qrDataUrl;
    private string? _sessionId;
    private HubConnection? _hub;
    private System.Threading.Timer? _pollTimer;

    protected override async Task OnInitializedAsync()
    {
        // A missing OrderId or an Amount of zero or less ends here, before any session, timer or
        // hub exists.
        if (string.IsNullOrEmpty(OrderId) || Amount <= 0)
        {
            _error = "We couldn't find this payment. Please go back to your order and try again.";
            _loading = false;
            return;
        }

        // Create a SnapScan Dynamic QR session
        var session = await QrPayment.CreateSnapScanSessionAsync(
            new QrSessionRequest(ShopId, OrderId ?? "", Amount));

        // A failed session also returns early, so no poll or hub is started.
        if (session is null)
        {
            _error = "We couldn't create a QR code just now. Please pay at the counter instead.";
            _loading = false;
            return;
        }

        _sessionId = session.Id;
        _qrDataUrl = session.QrContent;
        _loading = false;

        // Dispose could have run while the session was being created.
        if (_closed) return;

        // Poll every 4 s for payment confirmation
        _pollTimer = new System.Threading.Timer(async _ =>
        {
            // Checked on every tick, so once payment is confirmed a tick that is already queued
            // makes no further status request.
            if (_paid) return;
            try
            {
                // _sessionId is set before the timer is created, so it is filled in here.
                var status = await QrPayment.GetSessionStatusAsync(_sessionId);
                // Only the exact string "Paid" confirms; any other status, or a null result,
                // leaves the poll running.
                if (status?.Status == "Paid")
                    await ConfirmPaymentAsync();
            }
            catch (Exception)
            {
                // Transient failure or page already closed; the next tick retries.
            }
        }, null, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4));

        // SignalR for instant webhook confirmation
        await ConnectSignalRAsync();
    }

    private async Task ConnectSignalRAsync()
    {
        _hub = new HubConnectionBuilder()
            .WithUrl(Nav.ToAbsoluteUri("/hubs/smart-dine"))
            .WithAutomaticReconnect()
            .Build();

        _hub.On<string, string>("ReceiveDineEvent", async (evt, payload) =>
        {
            // Hub events go to the whole shop group, so the payload id must match this order
            // before anything changes.
            if (evt == "order.paid" && !_paid && IsThisOrder(payload))
                await ConfirmPaymentAsync();
        });
        // A reconnected client is no longer in the shop group, so JoinShop is sent again.
        _hub.Reconnected += _ => _hub!.SendAsync("JoinShop", ShopId);

        // Without the hub the 4 s poll above still confirms the payment.
        try
        {
            await _hub.StartAsync();
            await _hub.SendAsync("JoinShop", ShopId);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Both the poll and the hub can call this, possibly both times for one payment; repeating it
    /// only sets the flag again and re-renders.
    /// </summary>
    private async Task ConfirmPaymentAsync()
    {
        _paid = true;
        _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        // Callers run on timer or hub threads, so the re-render is marshalled through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    private async Task ConfirmManually()
    {
        // Does not set _paid; it only opens the same tracker URL as GoToTracker.
        Nav.NavigateTo($"/order/{ShopId}?track={OrderId}");
        await Task.CompletedTask;
    }

    private void GoToTracker() => Nav.NavigateTo($"/order/{ShopId}?track={OrderId}");

    private bool IsThisOrder(string payload)
    {
        if (string.IsNullOrEmpty(OrderId) || string.IsNullOrEmpty(payload)) return false;
        try
        {
            // The key match ignores case but the value match does not. For example, {"Id":"A1"}
            // matches OrderId "A1" but not "a1". The first string-valued id decides the result.
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (prop.Name.Equals("id", StringComparison.OrdinalIgnoreCase)
                    && prop.Value.ValueKind == System.Text.Json.JsonValueKind.String)
                    return string.Equals(prop.Value.GetString(), OrderId, StringComparison.Ordinal);
        }
        catch (System.Text.Json.JsonException) { }
        return false;
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so that an OnInitializedAsync still waiting on session creation returns before
        // it starts the timer.
        _closed = true;
        _pollTimer?.Dispose();
        if (_hub is not null) await _hub.DisposeAsync();
    }
}
