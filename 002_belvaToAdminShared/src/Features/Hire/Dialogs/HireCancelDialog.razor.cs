/*
 * Collects a cancellation reason for one hire booking, sends it through the hire service with the
 * session's shop and active drawer, and closes the dialog with the returned data on success.
 */
using Microsoft.AspNetCore.Components;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

public partial class HireCancelDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public HireBookingDto Booking { get; set; } = null!;

    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IHireService Hire { get; set; } = default!;

    private string _reason = "";
    /// <summary>
    /// Created once per dialog instance, so every submit from this dialog sends the same value.
    /// </summary>
    private readonly string _op = Guid.NewGuid().ToString("N");
    private bool _busy;
    private string? _error;

    private async Task SubmitAsync()
    {
        _busy = true; _error = null;
        var r = await Hire.CancelAsync(Session.ShopId ?? "", Booking.Id,
            new HireCancelInput(_op, _reason.Trim(), null,
                DrawerId: Session.ActiveDrawerId));
        _busy = false;

        // A failed call or missing data keeps the dialog open and shows the service's error
        // instead.
        if (!r.Ok || r.Data is null) { _error = r.Error; return; }
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
