/*
 * Backs the laundry payment dialog, which either records a payment or, when Collect is set, hands
 * the finished order over. The amount starts at the order balance and the method at the first
 * payment method that is not on account. SubmitAsync builds an optional payment, calls collect or
 * pay, then closes with the returned data or shows the error.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Laundry.Dialogs;

public partial class LaundryPayDialog : ComponentBase
{
    [Inject] UserSession Session   { get; set; } = default!;
    [Inject] ILaundryService Laundry { get; set; } = default!;

    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public LaundryOrderDto Order { get; set; } = default!;
    /// <summary>True → handing over the finished order (identity check + optional balance).</summary>
    [Parameter] public bool Collect { get; set; }

    string _method = "Cash";
    decimal _amount;
    string _check = "ticket";              // "ticket" | "phone"
    string _checkValue = "";
    string _collectedBy = "";
    string _reference = "";
    string? _error;
    bool _busy;
    /// <summary>
    /// The payment part uses this id with ":pay" appended, so it stays distinct from the collect
    /// operation id.
    /// </summary>
    readonly string _op = Guid.NewGuid().ToString("N");

    IEnumerable<PaymentMethodDto> Methods =>
        PosLocale.Current.PaymentMethodsOrDefault.Where(m => m.Category != "OnAccount");

    protected override void OnInitialized()
    {
        _amount = Order.Balance;
        _method = Methods.FirstOrDefault()?.Name ?? "Cash";
    }

    async Task SubmitAsync()
    {
        _busy = true; _error = null;
        // No payment is built when the entered amount is zero or less. In Collect mode the full
        // balance is charged instead of the entered amount, so with a balance of 40 and 25
        // entered, 40 is paid.
        var pay = _amount > 0
            ? new LaundryPaymentInput(_op + ":pay", Collect ? Order.Balance : _amount, _method,
                string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(), Session.ActiveDrawerId)
            : null;

        var r = Collect
            ? await Laundry.CollectAsync(Session.ShopId ?? "", Order.Id,
                new LaundryCollectInput(_op, _check, _checkValue.Trim(),
                    Order.Balance > 0 ? pay : null,
                    string.IsNullOrWhiteSpace(_collectedBy) ? null : _collectedBy.Trim()))
            : await Laundry.PayAsync(Session.ShopId ?? "", Order.Id, pay);

        _busy = false;
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
