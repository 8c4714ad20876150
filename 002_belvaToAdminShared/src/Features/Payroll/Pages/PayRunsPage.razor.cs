/*
 * Shows the current shop's pay runs at /admin/payroll and lets the user start a new run. On
 * initialisation the page first awaits the payroll terms and then fetches the runs. The fetch sets
 * the loading and failure flags around the API call. NewRun opens a dialog and, if a run comes
 * back, navigates to that run's page.
 */
using belvaTo.Admin.Shared.Features.Workforce;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Payroll.Pages;

[Route("/admin/payroll")]
public partial class PayRunsPage : ComponentBase
{
    private const string PayrollIcon = "<g><path d=\"M0 0v24h24V0H0zm1 13V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4c-1.66 0-3-1.34-3-3zm22 5c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1v10z\" fill=\"none\"/><path d=\"M23 8v10c0 1.1-.9 2-2 2H5c-.55 0-1-.45-1-1s.45-1 1-1h16V8c0-.55.45-1 1-1s1 .45 1 1zM4 16c-1.66 0-3-1.34-3-3V7c0-1.66 1.34-3 3-3h12c1.66 0 3 1.34 3 3v7c0 1.1-.9 2-2 2H4zm3-6c0 1.66 1.34 3 3 3s3-1.34 3-3-1.34-3-3-3-3 1.34-3 3z\"/></g>";
    private const string Emp201Icon = "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M4 11.5v4c0 .83.67 1.5 1.5 1.5S7 16.33 7 15.5v-4c0-.83-.67-1.5-1.5-1.5S4 10.67 4 11.5zm6 0v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM3.5 22h16c.83 0 1.5-.67 1.5-1.5s-.67-1.5-1.5-1.5h-16c-.83 0-1.5.67-1.5 1.5S2.67 22 3.5 22zM16 11.5v4c0 .83.67 1.5 1.5 1.5s1.5-.67 1.5-1.5v-4c0-.83-.67-1.5-1.5-1.5s-1.5.67-1.5 1.5zM10.57 1.49l-7.9 4.16c-.41.21-.67.64-.67 1.1C2 7.44 2.56 8 3.25 8h16.51C20.44 8 21 7.44 21 6.75c0-.46-.26-.89-.67-1.1l-7.9-4.16c-.58-.31-1.28-.31-1.86 0z\"/>";
    private const string PayoutsIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M9.21,11H11v2c0,0.55,0.45,1,1,1s1-0.45,1-1v-2h1.79c0.45,0,0.67-0.54,0.35-0.85l-2.79-2.79c-0.2-0.2-0.51-0.2-0.71,0 l-2.79,2.79C8.54,10.46,8.76,11,9.21,11z\"/><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,14h-3.02 c-0.63,0-1.22,0.3-1.6,0.8C13.84,15.53,12.98,16,12,16s-1.84-0.47-2.38-1.2C9.24,14.3,8.65,14,8.02,14H5V5h14V14z\"/></g></g>";
    private const string NewRunIcon = "<path d=\"M8 6.82v10.36c0 .79.87 1.27 1.54.84l8.14-5.18c.62-.39.62-1.29 0-1.69L9.54 5.98C8.87 5.55 8 6.03 8 6.82z\"/>";

    [Inject] private PayrollTerms Terms { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IDialogService Dialog { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private IPayrollApi Api { get; set; } = default!;

    /// <summary>
    /// _loading starts true so the page counts as loading before the first fetch finishes; _failed
    /// turns true only when the fetch throws.
    /// </summary>
    private bool _loading = true, _failed;
    /// <summary>
    /// Never null: it starts empty and is replaced either by the response data or by a new empty
    /// list.
    /// </summary>
    private List<PayRunDto> _runs = new();

    protected override async Task OnInitializedAsync()
    {
        // Awaited before LoadAsync, so the terms are ready before the runs are requested.
        await Terms.EnsureAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Both flags are reset so that a reload after a failure clears the failed state.
        _loading = true; _failed = false;
        // A null ShopId is sent as an empty string and null Data becomes an empty list; if the
        // call throws, _runs keeps its previous contents.
        try { var r = await Api.GetRunsAsync(Session.ShopId ?? ""); _runs = r.Data ?? new(); }
        catch (Exception ex) { _failed = true; Snackbar.Add(UserMessages.ToUserMessage(ex), Severity.Error); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Maps each listed status to a MudBlazor colour; any other status gets Color.Default.
    /// </summary>
    private static Color Colour(PayRunStatus s) => s switch
    {
        PayRunStatus.Paid => Color.Success,
        PayRunStatus.Finalised => Color.Info,
        PayRunStatus.Approved => Color.Primary,
        PayRunStatus.Calculated => Color.Warning,
        PayRunStatus.Cancelled => Color.Error,
        _ => Color.Default,
    };

    private async Task NewRun()
    {
        var dlg = await Dialog.ShowAsync<Dialogs.NewPayRunDialog>("New pay run");
        var r = await dlg.Result;
        // Navigates only when the dialog was not cancelled and returned a PayRunDto, e.g. Id 42
        // gives "/admin/payroll/42"; otherwise nothing happens and the list is not reloaded.
        if (r is { Canceled: false } && r.Data is PayRunDto run)
            Nav.NavigateTo("/admin/payroll/" + run.Id);
    }
}
