/*
 * Backs the laundry cancel dialog. SubmitAsync sends the trimmed reason, this dialog's operation
 * id and the session's active drawer to the service's cancel call. It then closes with the
 * returned order, or stays open showing the error.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Laundry.Dialogs;

public partial class LaundryCancelDialog : ComponentBase
{
    [Inject] UserSession Session    { get; set; } = default!;
    [Inject] ILaundryService Laundry { get; set; } = default!;

    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public LaundryOrderDto Order { get; set; } = default!;

    string _reason = "";
    string? _error;
    bool _busy;
    /// <summary>
    /// Made once per dialog instance, so repeated submits from the same dialog send the same id.
    /// </summary>
    readonly string _op = Guid.NewGuid().ToString("N");

    async Task SubmitAsync()
    {
        _busy = true; _error = null;
        var r = await Laundry.CancelAsync(Session.ShopId ?? "", Order.Id,
            new LaundryCancelInput(_op, _reason.Trim(), null, Session.ActiveDrawerId));
        _busy = false;
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
