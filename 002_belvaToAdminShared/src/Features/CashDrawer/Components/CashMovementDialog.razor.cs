/*
 * Records a cash-in, cash-out or drop against the drawer given by DrawerId. Save checks the input
 * and sends one movement request through the cash drawer service. On success it confirms and
 * closes the dialog with Ok(true). On a false result or an exception it shows an error and the
 * dialog stays open. _saving is true only while a save is running.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.CashDrawer.Components;

public partial class CashMovementDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public string DrawerId { get; set; } = "";

    /// <summary>
    /// Sent unchanged as the movement type, so it must match a radio value: "CashIn", "CashOut" or
    /// "CashDrop".
    /// </summary>
    private string _type = "CashIn";
    private decimal _amount;
    private string _reason = "";
    private bool _saving;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICashDrawerService CashDrawerService { get; set; } = null!;

    private async Task Save()
    {
        // Invalid input returns silently, with no message: a zero amount or a whitespace-only
        // reason both stop here.
        if (_amount <= 0 || string.IsNullOrWhiteSpace(_reason)) return;
        _saving = true;
        try
        {
            var request = new CashMovementRequest(DrawerId, _type, _amount, _reason);
            var result = await CashDrawerService.RecordMovementAsync(request);
            if (result)
            {
                Snackbar.Add("Movement recorded", Severity.Success);
                MudDialog.Close(DialogResult.Ok(true));
            }
            else
            {
                Snackbar.Add("Failed", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
        finally { _saving = false; }
    }
}
