/*
 * Works out a target stock level from the adjustment type and quantity, shows it as a preview, and
 * on submit sends that absolute level to the product service before closing with it. Preview and
 * Submit repeat the same calculation, so a change to one must be made in both.
 */
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Products.Dialogs;

/// <summary>
/// Make a stock adjustment for a product.
/// Returns the new quantity on Ok.
/// </summary>
public partial class StockAdjustmentDialog
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public ProductDto Product { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IProductService ProductService { get; set; } = null!;

    [Inject] private IInventoryService InventoryService { get; set; } = null!;

    /// <summary>
    /// "add" and "remove" adjust the current stock; any other value sets the level directly.
    /// </summary>
    private string _type = "add";
    private int _qty;
    private string _reason = "";
    private bool _saving;

    private string QtyLabel => _type switch
    {
        "add" => "Quantity to add",
        "remove" => "Quantity to remove",
        _ => "New stock level"
    };

    private string Preview
    {
        get
        {
            // With stock 5 and remove 8, Math.Max(0, -3) gives 0, so removal never produces a
            // negative level.
            var newQty = _type switch
            {
                "add" => Product.StockQuantity + _qty,
                "remove" => Math.Max(0, Product.StockQuantity - _qty),
                _ => _qty
            };
            return $"New stock will be: {newQty}";
        }
    }

    private async Task Submit()
    {
        _saving = true;
        try
        {
            var newQty = _type switch
            {
                "add" => Product.StockQuantity + _qty,
                "remove" => Math.Max(0, Product.StockQuantity - _qty),
                _ => _qty
            };
            // The request carries the absolute level, not the change, and a blank reason becomes
            // "Manual adjustment".
            var request = new UpdateStockRequest(newQty,
                string.IsNullOrWhiteSpace(_reason) ? "Manual adjustment" : _reason);

            await ProductService.UpdateStockAsync(Product.Id, request);
            Snackbar.Add($"Stock updated to {newQty}", Severity.Success);
            // The dialog closes only after the update returns; if it throws, the dialog stays
            // open.
            MudDialog.Close(DialogResult.Ok(newQty));
        }
        catch (Exception ex) { Snackbar.Add(ex.ToUserMessage(), Severity.Error); }
        finally { _saving = false; }
    }
}
