using belvaTo.Admin.Shared.Features.Inventory;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Inventory.Components;

/// <summary>
/// The one place stock changes with a reason. Each plain choice maps to a movement type:
/// <list type="bullet">
///   <item><description><c>StockIn</c>, a delivery or a purchase → add.</description></item>
///   <item><description><c>Damage</c>, spoiled, dented, expired → take off.</description></item>
///   <item><description><c>Shrinkage</c>, counted lost, or stolen → take off.</description></item>
///   <item><description><c>Return</c>, a customer brought one back → add.</description></item>
///   <item><description><c>Adjustment</c>, the count disagrees with the system either way;
///   the found-more / fewer choice decides the direction.</description></item>
/// </list>
/// </summary>
public partial class RecordMovementDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private UserSession Session { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private IInventoryService InvService { get; set; } = default!;

    /// <summary>
    /// Handed to the product picker so the dialog can open with a product already chosen.
    /// </summary>
    [Parameter] public string InitialProductId { get; set; } = "";

    private ProductDto? _product;
    private int? _stockNow;
    private string _kind = "in";
    private string _reference = "";
    private string _notes = "";
    private bool _countUp = true;
    private int _qty = 1;
    private bool _saving;
    /// <summary>
    /// Created once per dialog and sent with every attempt, so a retry after a failed or repeated
    /// Record click reuses the same id rather than starting a new one.
    /// </summary>
    private readonly string _operationId = "mv-" + Guid.NewGuid().ToString("N");

    private static readonly (string Key, string Label)[] Kinds =
    [
        ("in", "Stock received"),
        ("damaged", "Damaged"),
        ("lost", "Lost or stolen"),
        ("return", "Customer return"),
        ("count", "Count correction"),
    ];

    /// <summary>
    /// Only additions count as inbound here; damaged and lost take stock off, and a count
    /// correction follows the found-more / fewer choice.
    /// </summary>
    private bool Inbound => _kind is "in" or "return" || (_kind == "count" && _countUp);

    /// <summary>Current stock now, and what it would read after. Unknown until a product is picked.</summary>
    private string Helper =>
        _product is not null && _stockNow is { } now
            ? $"{now} in stock now → {now + (Inbound ? _qty : -_qty)} after"
            : "Units";

    private async Task PickAsync(ProductDto? p)
    {
        _product = p;
        // Cleared first so the helper falls back to "Units" instead of showing the previous
        // product's stock while the new one loads, or when the picker is cleared.
        _stockNow = null;
        if (p is not null)
            _stockNow = await InvService.GetStockAsync(p.Id);
    }

    private async Task Save()
    {
        // Repeats the button's disabled rule, since Save can still be reached with no product or a
        // quantity of zero or less.
        if (_product is null || _qty <= 0)
            return;

        _saving = true;
        try
        {
            // Inbound is sent only where the type alone does not fix the direction: true for a
            // return, the found-more choice for a count correction, and null otherwise.
            var (type, inbound) = _kind switch
            {
                "in" => ("StockIn",      (bool?)null),
                "damaged" => ("Damage",  null),
                "lost" => ("Shrinkage",  null),
                "return" => ("Return",   true),
                _ => ("Adjustment",      (bool?)_countUp),
            };

            var (dto, error) = await InvService.TryRecordMovementAsync(new RecordMovementRequest(
                Session.ShopId ?? "", _product.Id, _qty, type,
                string.IsNullOrWhiteSpace(_reference) ? null : _reference.Trim(),
                string.IsNullOrWhiteSpace(_notes) ? null : _notes.Trim(),
                inbound, _operationId));

            if (dto is not null)
            {
                // Falls back to the product's own figure when the reply carries no current stock.
                Snackbar.Add($"{_product.Name}: {dto.CurrentStock ?? _product.CurrentStock} in stock now", Severity.Success);
                MudDialog?.Close(DialogResult.Ok(dto));
            }
            else
            {
                Snackbar.Add(error ?? "Could not record the movement.", Severity.Error);
            }
        }
        finally
        {
            // Reset in finally so a thrown call still re-enables the Record button.
            _saving = false;
        }
    }
}
