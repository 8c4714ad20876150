/*
 * Shows one pay run by the route Id and moves it on. Loading fetches the run, its payslips and the
 * shop's employees, whose names replace employee numbers in the rows; a step sets the new status
 * on the server, then fetches the payslips again. Any failure goes to a snackbar and leaves what
 * was loaded before.
 */
using belvaTo.Admin.Shared.Features.Workforce.Dialogs;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Refit;

namespace belvaTo.Admin.Shared.Features.Payroll.Pages;

/// <summary>
/// One pay run: its totals and payslips (a row opens the payslip), and its next step: approve,
/// then finalise, which locks it and counts it on the month's EMP201.
/// </summary>
[Route("/admin/payroll/{Id}")]
public partial class PayRunPage : ComponentBase
{
    [Parameter] public string Id { get; set; } = "";

    [Inject] private IPayrollApi Api { get; set; } = default!;
    [Inject] private IWorkforceApi Workforce { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private bool _loading = true, _busy;
    private PayRunDto? _run;
    private List<PayslipDto> _slips = new();
    private Dictionary<string, string> _names = new();

    /// <summary>
    /// Runs whenever Id is set; _loading covers the whole fetch and is cleared even when it fails.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        try
        {
            _run = (await Api.GetRunAsync(Id)).Data;
            _slips = (await Api.GetPayslipsAsync(Id)).Data ?? new();
            // Payslips carry the employee number; the names come from the team.
            _names = ((await Workforce.GetEmployeesAsync(Session.ShopId ?? "")).Data ?? new()).ToDictionary(e => e.Id, e => e.DisplayName);
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// An employee missing from the team shows their employee number instead.
    /// </summary>
    private string Name(PayslipDto slip) => _names.GetValueOrDefault(slip.EmployeeId, slip.EmployeeNumber);

    private async Task Step(PayRunStatus status)
    {
        // Set for the length of the call, then cleared even when the call fails.
        _busy = true;
        try
        {
            // A reply without data keeps the run shown before.
            _run = (await Api.SetRunStatusAsync(Id, status)).Data ?? _run;
            _slips = (await Api.GetPayslipsAsync(Id)).Data ?? _slips;
            // Any status other than Approved is reported as finalised.
            Snackbar.Add(status == PayRunStatus.Approved ? "Approved: finalise it to lock it" : "Finalised: it counts on the month's EMP201", Severity.Success);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }
}
