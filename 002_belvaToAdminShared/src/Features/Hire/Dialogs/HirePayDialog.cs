/*
 * Takes a payment on a hire booking: it starts at the full outstanding balance and the first
 * allowed method, then sends amount, method, optional reference and active drawer to the hire
 * service, closing with its data on success.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

public partial class HirePayDialog : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public HireBookingDto Booking { get; set; } = default!;

    private decimal _amount;
    private string _method = "Cash";
    private string? _reference = "";
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Made once per dialog instance, so every submit from this dialog, including a retry after an
    /// error, sends the same value.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");

    private IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");

    protected override void OnInitialized()
    {
        _amount = Booking.Balance;
        // Falls back to "Cash" when no method remains after on-account ones are excluded.
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
    }

    private async Task SubmitAsync()
    {
        _busy = true; _error = null;
        // A missing shop id is sent as an empty string; a blank reference becomes null, otherwise
        // it is trimmed.
        var r = await Hire.PayAsync(Session.ShopId ?? "", Booking.Id, new HirePaymentInput(
            _op, _amount, _method, string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(),
            Session.ActiveDrawerId));
        _busy = false;
        // On failure the dialog stays open showing the error.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
