using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Hire.Dialogs;

/// <summary>
/// Teach the system how one of a material is measured — a roll of hoseflex is not a countable thing.
/// The measurement is stored for the current shop.
/// </summary>
public partial class HireMaterialUnitDialog : ComponentBase
{
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IHireService Hire { get; set; } = null!;

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    /// <summary>The material.</summary>
    [Parameter] public HireMaterialDto Material { get; set; } = null!;

    private string _unit = "ea";
    private decimal _pack = 1m;
    /// <summary>Guards a slow round-trip against a double click filing the same measurement twice.</summary>
    private bool _busy;
    private string? _error;

    protected override void OnInitialized()
    {
        // Start from the stored measurement so that reopening the dialog shows what is already
        // saved.
        _unit = Material.Unit;
        _pack = Material.PackSize;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;

        // With no current shop an empty id is sent rather than null.
        var r = await Hire.SetMaterialUnitAsync(Session.ShopId ?? "", Material.ProductId,
            new HireMaterialUnitInput(_unit, _pack));

        // Cleared before the result check so a failed save re-enables the Save button and the user
        // can correct and retry.
        _busy = false;

        if (!r.Ok) { _error = r.Error; return; }

        // The caller receives the material as returned by the service, not one rebuilt from the
        // dialog's fields.
        MudDialog.Close(DialogResult.Ok(r.Data));
    }
}
