/*
 * Records one laybye instalment against the given contract: the amount starts at the contract
 * balance, and Submit validates the form, sends the amount and payment method to the laybye
 * service, then either closes with a true result or shows an error snackbar and leaves the dialog
 * open.
 */
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using MudBlazor;
namespace belvaTo.Admin.Shared.Features.Township.Components;
public partial class LaybyeInstalmentDialog
    : Microsoft.AspNetCore.Components.ComponentBase
{
    [Microsoft.AspNetCore.Components.CascadingParameter]
    private MudBlazor.IMudDialogInstance MudDialog { get; set; } = default!;

    [Microsoft.AspNetCore.Components.Parameter]
    public LaybyeContractDto Contract { get; set; } = default!;

    [Microsoft.AspNetCore.Components.Inject]
    private MudBlazor.ISnackbar Snackbar { get; set; } = default!;
    [Microsoft.AspNetCore.Components.Inject]
    private IAllServices Svc { get; set; } = default!;

    private MudBlazor.MudForm _form = null!;
    private bool _valid;
    private bool _saving;
    private decimal _amount;
    private string _paymentMethod = "Cash";

    /// <summary>
    /// Contract must already be set when the component initializes, since its balance becomes the
    /// default amount.
    /// </summary>
    protected override void OnInitialized()
        => _amount = Contract.Balance;

    private async System.Threading.Tasks.Task Submit()
    {
        await _form.Validate();
        // Returns without calling the service when _valid is false after validation.
        if (!_valid) return;

        _saving = true;
        try
        {
            await Svc.Laybye.RecordInstalmentAsync(
                Contract.Id,
                new LaybyeInstalmentRequest(_amount, _paymentMethod, null, null));
            MudDialog.Close(MudBlazor.DialogResult.Ok(true));
        }
        catch (System.Exception ex)
        {
            Snackbar.Add($"Payment failed: {belvaTo.Shared.Infrastructure.UserMessages.ToUserMessage(ex)}", MudBlazor.Severity.Error);
        }
        finally { _saving = false; }
    }

    private void Cancel() => MudDialog.Cancel();
}
