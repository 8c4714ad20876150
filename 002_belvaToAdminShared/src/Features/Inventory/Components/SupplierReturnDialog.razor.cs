/*
 * Builds a return of stock to a supplier inside a dialog. On start it loads the shop's suppliers
 * sorted by name. Each product pick becomes a return line with quantity, unit cost, reason and a
 * write-off flag. Save sends all lines as one request under the session's shop id. Success closes
 * the dialog with the created return; failure shows an error and keeps the dialog open.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Inventory.Components;

/// <summary>Send faulty stock back to a supplier for a refund/credit (supplier returns).</summary>
public partial class SupplierReturnDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ISupplierService Suppliers { get; set; } = null!;
    [Inject] private IInventoryService InvService { get; set; } = null!;

    private List<SupplierDto> _suppliers = new();
    private readonly List<Line> _lines = new();
    private int _pickerKey;
    private string? _supplierId;
    private string? _grn;
    private string? _notes;
    private bool _saving;
    /// <summary>
    /// Fixed once per dialog instance and sent with every save attempt, so a retry after an error
    /// reuses the same id.
    /// </summary>
    private readonly string _operationId = $"sr-{Guid.NewGuid():N}";

    private sealed class Line
    {
        public required ProductDto Product { get; init; }
        public int Quantity { get; set; } = 1;
        public decimal UnitCost { get; set; }
        public string Reason { get; set; } = "Faulty";
        public bool AlreadyWrittenOff { get; set; }
        public int? Stock { get; set; }
    }

    protected override async Task OnInitializedAsync()
    {
        var suppliers = await Suppliers.GetByShopAsync(Session.ShopId ?? "");
        _suppliers = suppliers.OrderBy(s => s.Name).ToList();
        // Preselects only when exactly one supplier exists; with zero or several the user must
        // choose.
        if (_suppliers.Count == 1) _supplierId = _suppliers[0].Id;
    }

    private async Task AddLine(ProductDto? p)
    {
        if (p is null) return;
        // Picking a product already listed raises that line's quantity instead of adding a second
        // line, so picking the same item twice gives one line with quantity 2.
        var existing = _lines.FirstOrDefault(l => l.Product.Id == p.Id);
        if (existing is not null)
        {
            existing.Quantity++;
        }
        else
        {
            var line = new Line { Product = p, UnitCost = p.CostPrice };
            // The line is added before the stock lookup is awaited, so it appears at once with
            // Stock still null until the count arrives.
            _lines.Add(line);
            line.Stock = await InvService.GetStockAsync(p.Id);
        }
        _pickerKey++;
    }

    private async Task Save()
    {
        // Nothing is sent until a supplier is chosen and at least one line exists.
        if (string.IsNullOrEmpty(_supplierId) || _lines.Count == 0) return;
        _saving = true;
        try
        {
            // A blank GRN or blank notes are sent as null; other values are trimmed first.
            var request = new CreateSupplierReturnRequest(
                _supplierId!,
                _lines.Select(l => new SupplierReturnLineRequest(l.Product.Id, l.Quantity, l.UnitCost, l.Reason, l.AlreadyWrittenOff)).ToList(),
                string.IsNullOrWhiteSpace(_grn) ? null : _grn!.Trim(),
                string.IsNullOrWhiteSpace(_notes) ? null : _notes!.Trim(),
                _operationId);
            var (created, error) = await InvService.CreateSupplierReturnAsync(Session.ShopId ?? "", request);
            if (created is not null)
            {
                Snackbar.Add($"{created.Number} saved — {Money.F(created.Total)} owed back by {created.SupplierName}", Severity.Success);
                MudDialog.Close(DialogResult.Ok(created));
            }
            else
            {
                Snackbar.Add(error ?? "Could not save the return.", Severity.Error);
            }
        }
        finally
        {
            // Clears the saving flag after success, after an error result, and when the call
            // throws.
            _saving = false;
        }
    }
}
