/*
 * Lists the shop's supplier payout batches with supplier names looked up by id; the new-payout
 * dialog, when not cancelled, triggers a full reload.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Payroll.Pages;

/// <summary>The shop's supplier payout batches, newest last; New payout makes one in SupplierPayoutDialog.</summary>
[Route("/admin/payouts")]
public partial class PayoutsPage : ComponentBase
{
    [Inject] private IPayrollApi Api { get; set; } = default!;
    [Inject] private ISupplierApi Suppliers { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private bool _loading = true;
    private List<SupplierPayoutBatchDto> _batches = new();
    private Dictionary<string, string> _names = new();

    /// <summary>
    /// First load only; later loads come from New.
    /// </summary>
    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // Batches load first, so if the supplier lookup then fails, the batches still show and
            // the error goes to a snackbar.
            _batches = (await Api.GetSupplierPayoutsAsync(Session.ShopId ?? "")).Data ?? new();
            // A supplier id that appears twice makes ToDictionary throw, which lands in the catch
            // below and leaves the earlier names in place.
            _names = ((await Suppliers.GetListByShopAsync(Session.ShopId ?? "", null)).Data?.Suppliers ?? new()).ToDictionary(s => s.Id, s => s.Name);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    private async Task New()
    {
        var dlg = await Dialog.ShowAsync<Dialogs.SupplierPayoutDialog>("New payout");
        if (await dlg.Result is { Canceled: false }) await LoadAsync();
    }
}
