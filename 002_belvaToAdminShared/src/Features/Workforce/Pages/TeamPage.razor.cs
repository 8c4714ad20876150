/*
 * Loads the session shop's employees once when the page starts, leaving an empty list if the reply
 * has no data.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Workforce.Pages;

/// <summary>The people the shop's payroll pays, with their pay basis; a row opens the person's pay.</summary>
[Route("/admin/team")]
public partial class TeamPage : ComponentBase
{
    [Inject] private IWorkforceApi Api { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;

    private bool _loading = true;
    private List<EmployeeDto> _employees = new();

    protected override async Task OnInitializedAsync()
    {
        // A failed call shows a snackbar message and leaves the list empty; _loading is cleared
        // either way.
        try { _employees = (await Api.GetEmployeesAsync(Session.ShopId ?? "")).Data ?? new(); }
        catch (Exception ex) { Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }
}
