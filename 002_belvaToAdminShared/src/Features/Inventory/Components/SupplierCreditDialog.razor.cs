/*
 * Sends a supplier's credit note number and credited amount for one supplier return to the
 * inventory service. On success it closes the dialog with the saved return; on failure it shows
 * the error and stays open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Inventory.Components;

/// <summary>
/// Records the supplier's credit note for a supplier return: its number and the amount
/// credited, which starts at the return's total. Cancel leaves the return as it was.
/// </summary>
public partial class SupplierCreditDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IInventoryService InvService { get; set; } = default!;
    [Parameter] public SupplierReturnDto Return { get; set; } = new();

    private string? _creditNote;
    private decimal _amount;
    private bool _saving;

    /// <summary>
    /// Runs once, so the amount starts at the return's total but keeps any edits made in the
    /// dialog.
    /// </summary>
    protected override void OnInitialized() => _amount = Return.Total;

    private async Task Save()
    {
        _saving = true;
        try
        {
            // A missing shop id is sent as an empty string; a non-null saved return means success,
            // otherwise the error text is shown.
            var (saved, error) = await InvService.MarkSupplierReturnCreditedAsync(Session.ShopId ?? "",
                Return.Id, new SupplierCreditedRequest(_creditNote, _amount));
            if (saved is not null)
            {
                Snackbar.Add($"{saved.Number} credited", Severity.Success);
                MudDialog?.Close(DialogResult.Ok(saved));
            }
            else
            {
                Snackbar.Add(error ?? "Could not save.", Severity.Error);
            }
        }
        finally
        {
            // Clears the flag in finally so it resets even if the service call throws.
            _saving = false;
        }
    }
}
