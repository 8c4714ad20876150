using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Admin.Shared.Features.Payroll.Dialogs;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Payroll.Pages;

/// <summary>
/// EMP201 — the monthly figures to declare and pay to SARS (pay as you earn,
/// UIF, SDL), summed from the month's finalised pay runs. The declaration
/// itself is submitted on SARS eFiling; this page produces the figures.
/// </summary>
[Route("/admin/payroll/emp201")]
public partial class Emp201Page : ComponentBase
{
    [Inject] private IWorkforceApi Workforce { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IPayrollApi Api { get; set; } = null!;

    private DateTime? _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private Emp201Dto? _d;
    private string? _paye, _uif;
    private bool _failed;


    protected override async Task OnInitializedAsync()
    {
        // Employer references are only for display; a failed settings call leaves them null (shown
        // as a dash) and must not block loading the figures.
        try { var s = (await Workforce.GetSettingsAsync(Session.ShopId ?? "")).Data; _paye = s?.PayeReference; _uif = s?.UifReference; } catch { }
        await Load();
    }

    private async Task OnMonth(DateTime? d) { _month = d; await Load(); }

    private async Task Load()
    {
        // Clearing _d first makes the page show the progress bar while loading.
        _d = null; _failed = false;
        try
        {
            // _month starts at the first of the current month, and the picker fixes the day to 1.
            var r = await Api.GetEmp201Async(Session.ShopId ?? "", _month!.Value.Year, _month.Value.Month);
            _d = r.Data;
            // A response with no data counts as a failure so the error state with retry appears
            // instead of endless loading.
            _failed = _d is null;
        }
        catch (Exception ex) { _failed = true; Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
    }
}
