/*
 * Closes the given drawer with a counted cash amount and optional notes. Save sends one close
 * request. When the service returns a closed drawer, the dialog closes with that drawer as its
 * result. Otherwise it shows the service's error, or a default message if there is none.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.CashDrawer.Components;

public partial class CloseDrawerDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Parameter] public CashDrawerDto? Drawer { get; set; }

    private decimal _actual;
    private string _notes = "";
    private bool _saving;
    private List<Denom> _denominations =
    [
        new("R200", 200), new("R100", 100), new("R50", 50),
        new("R20", 20), new("R10", 10), new("Coins", 1)
    ];

    private record Denom(string Label, int Value)
    {
        /// <summary>
        /// Count can be set after construction, unlike Label and Value.
        /// </summary>
        public int Count { get; set; }
    }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ICashDrawerService CashDrawerService { get; set; } = null!;

    /// <summary>
    /// Each denomination's value is multiplied by its count and the results are summed: 2 × R200, 3
    /// × R10 and 5 coins give 400 + 30 + 5 = 435.
    /// </summary>
    private decimal BreakdownTotal => _denominations.Sum(d => d.Value * d.Count);

    private async Task Save()
    {
        if (Drawer == null) return;
        _saving = true;
        try
        {
            var request = new CloseDrawerRequest
            (
                Drawer.Id,
                _actual,
                Notes: string.IsNullOrEmpty(_notes) ? null : _notes
            );
            var (closed, error) = await CashDrawerService.CloseAsync(request);
            if (closed != null)
            {
                Snackbar.Add($"Drawer closed", Severity.Success);
                MudDialog.Close(DialogResult.Ok(closed));
            }
            else
            {
                Snackbar.Add(error ?? "Failed to close drawer", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add(ex.ToUserMessage(), Severity.Error);
        }
        finally { _saving = false; }
    }
}
