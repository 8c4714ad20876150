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
/// One person's pay: how often and at what hourly rate, and the earnings and deductions on every
/// payslip, each edited in a PayItemRow. Someone the payroll does not pay (the owner on the board)
/// shows as not on the payroll.
/// </summary>
[Route("/admin/team/{Id}")]
public partial class TeamMemberPage : ComponentBase
{
    [Parameter] public string Id { get; set; } = "";

    [Inject] private IWorkforceApi Api { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private bool _loading = true, _busy;
    private EmployeeDto? _employee;
    private EmployeePayDto _pay = new();

    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        try
        {
            _employee = (await Api.GetEmployeesAsync(Session.ShopId ?? "")).Data?.FirstOrDefault(e => e.Id == Id);
            _pay = _employee?.Pay ?? new();
        }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    private async Task Save()
    {
        _busy = true;
        try
        {
            var r = await Api.SavePayAsync(Id, _pay);
            Snackbar.Add(r.Success ? "Pay saved: the next pay run uses it" : r.Message ?? "Failed", r.Success ? Severity.Success : Severity.Error);
        }
        catch (ApiException ex) { Snackbar.Add(LeaveRequestDialog.Extract(ex), Severity.Error); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _busy = false; }
    }
}
