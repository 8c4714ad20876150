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
/// Leave requests to approve or decline, each person's balances with leave, balance adjustments
/// and loans given from their row, and the loans being repaid.
/// </summary>
[Route("/admin/leave")]
public partial class LeavePage : ComponentBase
{
    /// <summary>The kinds of leave drawn from a balance.</summary>
    private static readonly LeaveType[] Paid = [LeaveType.Annual, LeaveType.Sick, LeaveType.FamilyResponsibility];

    [Inject] private IWorkforceApi Api { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private bool _loading = true;
    private List<LeaveRequestDto> _pending = new();
    private List<EmployeeDto> _employees = new();
    private List<LoanDto> _loans = new();

    protected override Task OnInitializedAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        var shop = Session.ShopId ?? "";
        try
        {
            _pending = (await Api.GetLeaveAsync(shop, LeaveRequestStatus.Pending)).Data ?? new();
            _employees = (await Api.GetEmployeesAsync(shop)).Data ?? new();
            _loans = (await Api.GetLoansAsync(shop)).Data ?? new();
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>Approving is refused when the request is more than the balance left; the request then still waits.</summary>
    private async Task Decide(LeaveRequestDto leave, LeaveRequestStatus status)
    {
        try
        {
            await Api.DecideLeaveAsync(leave.Id, status);
            Snackbar.Add(status == LeaveRequestStatus.Approved ? "Leave approved" : "Leave declined", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        await LoadAsync();
    }

    /// <summary>Opens one of the person's dialogs and reloads when it saved something.</summary>
    private async Task Open<TDialog>(string title, EmployeeDto employee, DialogParameters? more = null) where TDialog : IComponent
    {
        var parameters = more ?? new DialogParameters();
        parameters.Add("Employee", employee);
        var dlg = await Dialog.ShowAsync<TDialog>(title, parameters);
        if (await dlg.Result is { Canceled: false }) await LoadAsync();
    }
}
