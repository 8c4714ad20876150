/*
 * Lets a back-office user load a customer's wallet by non-cash payment and records it as a
 * received payment through the credit service. The opener supplies the shop and customer, the form
 * fills the amount, method and reference, and SaveAsync sends them in one request. On success the
 * dialog closes with the returned data.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Admin.Shared.Features.Credit.Components;

/// <summary>
/// Manual wallet top-up at the back office — card / EFT. Cash is loaded at the till (via
/// Customer accounts) so it lands in that drawer. CustomerId/ShopId are set by the opener.
/// </summary>
public partial class WalletTopUpDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICreditService Credit { get; set; } = null!;

    [Parameter] public string ShopId { get; set; } = "";
    [Parameter] public string CustomerId { get; set; } = "";

    private decimal _amount;
    private string _method = "";
    private string _reference = "";
    private bool _busy;
    /// <summary>
    /// Created once per dialog instance, so every save attempt from this dialog sends the same
    /// operation id.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Prefers the first BankTransfer method, then any method that is neither OnAccount nor Cash,
    /// and falls back to "EFT".
    /// </summary>
    protected override void OnInitialized() =>
        _method = PosLocale.Current.PaymentMethodsOrDefault.FirstOrDefault(x => x.Category == "BankTransfer")?.Name
            ?? PosLocale.Current.PaymentMethodsOrDefault.FirstOrDefault(x => x.Category is not ("OnAccount" or "Cash"))?.Name ?? "EFT";

    private async Task SaveAsync()
    {
        _busy = true;
        // Amount is rounded to two places (12.345 becomes 12.34), with TotalBefore zero and
        // TotalAfter equal to that amount.
        var res = await Credit.ReceiveAsync(ShopId, CustomerId, new ReceivePaymentRequest(
            Amount: Math.Round(_amount, 2),
            Method: _method,
            Reference: string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(),
            AccountNote: null,
            TotalBefore: 0m,
            TotalAfter: Math.Round(_amount, 2),
            Allocations: null,
            NextFollowUpAt: null,
            OperationId: _op));
        _busy = false;
        if (!res.Ok) { Snackbar.Add(res.Error ?? "Couldn't load the wallet.", Severity.Error); return; }
        // The confirmation shows the entered amount and the wallet balance reported back by the
        // service.
        Snackbar.Add($"{Money.F(_amount)} loaded · wallet {Money.F(res.Data!.WalletAfter)}", Severity.Success);
        MudDialog.Close(DialogResult.Ok(res.Data));
    }
}
