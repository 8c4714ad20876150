using belvaTo.Admin.Shared.Features.Workforce.Dialogs;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Refit;

namespace belvaTo.Admin.Shared.Features.Workforce.Pages;

/// <summary>
/// The period's clockings, the flagged ones first: a manager adds a missed entry or fixes one
/// through TimeEntryDialog, approves a flagged one as it is with a reason, and sees the selfies
/// sent with a WhatsApp clocking.
/// </summary>
[Route("/admin/attendance")]
public partial class AttendancePage : ComponentBase
{
    [Inject] private IWorkforceApi Api { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private DateTime? _from = DateTime.Today.AddDays(-30), _to = DateTime.Today;
    private bool _loading = true;
    private List<TimeEntryDto> _entries = new();
    private List<EmployeeDto> _employees = new();
    private WorkforceSettingsDto? _settings;

    protected override async Task OnInitializedAsync()
    {
        // The people and shifts are only for the add dialog's lists; without them it still opens.
        try
        {
            _employees = (await Api.GetEmployeesAsync(Session.ShopId ?? "")).Data ?? new();
            _settings = (await Api.GetSettingsAsync(Session.ShopId ?? "")).Data;
        }
        catch { }
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        _loading = true;
        try
        {
            var r = await Api.GetEntriesAsync(Session.ShopId ?? "", Wf.Iso(_from ?? DateTime.Today), Wf.Iso(_to ?? DateTime.Today));
            // The order within each group (newest first) is the server's.
            _entries = (r.Data ?? new()).OrderByDescending(Flagged).ToList();
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    private Task Period(DateTime? from, DateTime? to)
    {
        (_from, _to) = (from, to);
        return LoadAsync();
    }

    private static bool Flagged(TimeEntryDto e) => e.Exceptions.Any(x => x.ResolvedAt is null);

    /// <summary>Null adds an entry; an entry is fixed, which approves it.</summary>
    private async Task Edit(TimeEntryDto? entry)
    {
        var dlg = await Dialog.ShowAsync<TimeEntryDialog>(entry is null ? "Add entry" : "Fix entry", new DialogParameters<TimeEntryDialog>
        {
            { x => x.Entry, entry }, { x => x.Employees, _employees }, { x => x.Settings, _settings },
        });
        if (await dlg.Result is { Canceled: false }) await LoadAsync();
    }

    /// <summary>A flagged entry that is right as it is: saving it unchanged, with the reason, approves it.</summary>
    private async Task Approve(TimeEntryDto e)
    {
        var dlg = await Dialog.ShowAsync<ReasonDialog>("Approve as it is", new DialogParameters<ReasonDialog>
        {
            { x => x.Message, $"{e.EmployeeName}, {Wf.D(e.WorkDate)}: say what you checked. It is kept on the entry." },
            { x => x.Required, true }, { x => x.Ok, "Approve" },
        });
        if (await dlg.Result is not { Canceled: false, Data: string reason }) return;
        try
        {
            var r = await Api.EditEntryAsync(e.Id, new EditEntryRequest(e.ClockIn, e.ClockOut, null, e.ShiftTemplateId, reason));
            Snackbar.Add(r.Success ? "Approved" : r.Message ?? "Failed", r.Success ? Severity.Success : Severity.Error);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        await LoadAsync();
    }
}
