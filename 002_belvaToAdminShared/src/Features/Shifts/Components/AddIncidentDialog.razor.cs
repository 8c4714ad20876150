/*
 * Collects an incident's type, severity and description for a shift, sends them through the shift
 * service, and closes the dialog with an Ok(true) result on success. Failures show a snackbar and
 * leave the dialog open, and _saving stays true only while the call runs.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Shifts.Components;

public partial class AddIncidentDialog : ComponentBase
{
    [CascadingParameter] IMudDialogInstance MudDialog { get; set; } = default!;
    [Parameter] public string ShiftId { get; set; } = "";
    [Inject] UserSession Session { get; set; } = default!;
    [Inject] ISnackbar Snackbar { get; set; } = default!;
    [Inject] IShiftService ShiftService { get; set; } = default!;

    string _type = "Other", _severity = "Medium", _description = "";
    bool _saving;

    async Task Save()
    {
        // A blank or whitespace-only description returns without any message or service call.
        if (string.IsNullOrWhiteSpace(_description)) return;
        _saving = true;
        try
        {
            // ShiftId goes both as the call argument and inside the request.
            var result = await ShiftService.AddIncidentAsync(ShiftId,
                new AddIncidentRequest(ShiftId, _type, _severity, _description));
            // A null result counts as failure, so the dialog stays open for another try.
            if (result is not null)
            {
                Snackbar.Add("Incident logged", Severity.Warning);
                MudDialog.Close(DialogResult.Ok(true));
            }
            else Snackbar.Add("Failed to log incident", Severity.Error);
        }
        catch (Exception ex)
        {
            // Exceptions become a user-facing message instead of escaping the click handler.
            Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error);
        }
        finally { _saving = false; }
    }
}
