/*
 * Code-behind for a Blazor page that builds a new purchase order. It loads the active suppliers
 * and purchasable products for the session's shop in parallel, lets the user edit line items and
 * dates, and sends them through the purchase order service. Line items are records that are
 * replaced by index with `with` copies, so the totals and the submit check are recomputed from
 * _items on each render. On success the page shows a snackbar and navigates to the new order.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
namespace belvaTo.Admin.Shared.Features.PurchaseOrders.Pages;
public partial class CreatePurchaseOrderPage
{
    /// <summary>
    /// Copied into _supplierId only after both lists have loaded in OnInitializedAsync.
    /// </summary>
    [SupplyParameterFromQuery] public string? SupplierId { get; set; }
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private UserSession Session { get; set; } = null!;
    [Inject] private IProductService ProductService { get; set; } = null!;
    [Inject] private ISupplierService SupplierService { get; set; } = null!;
    [Inject] private IPurchaseOrderService PurchaseOrderService { get; set; } = null!;
    private List<SupplierDto>   _suppliers = new();
    private List<ProductDto>    _products   = new();
    /// <summary>
    /// Falls back to an empty string when the session has no shop id.
    /// </summary>
    private string              ShopId { get { return Session.ShopId ?? ""; } }
    private string              _supplierId = "";
    private DateTime?           _orderDate      = DateTime.Today;
    private DateTime?           _expectedDelivery = DateTime.Today.AddDays(7);

    /// <summary>
    /// The earliest day the order date may be set to. The order date defaults
    /// to today and can be backdated by up to the configured number of days.
    /// </summary>
    private DateTime EarliestDay
        => DateTime.Today.AddDays(-System.Math.Max(0, Session.PaperSalesMaxDays));

    /// <summary>
    /// Null when no supplier is chosen or the id is not in the loaded list.
    /// </summary>
    private SupplierDto? _selectedSupplier { get { return _suppliers.FirstOrDefault(s => s.Id == _supplierId); } }
    /// <summary>True only when the chosen date is in the past.</summary>
    private bool IsEarlierDay
        => _orderDate.HasValue && _orderDate.Value.Date < DateTime.Today;

    /// <summary>
    /// A null date resets to today. For a past date, expected delivery is forced to equal the order
    /// date even if it was later. For today or a future date, expected delivery changes only when
    /// it is missing or falls before the order date.
    /// </summary>
    private void OnOrderDateChanged(DateTime? date)
    {
        _orderDate = date ?? DateTime.Today;

        // Keep the expected delivery on or after the order date.
        if (IsEarlierDay || !_expectedDelivery.HasValue || _expectedDelivery < _orderDate)
            _expectedDelivery = _orderDate;
    }
    private string              _deliveryAddress = "";
    private string              _notes           = "";
    private List<PurchaseOrderItemRequest> _items = new();
    private bool _loadingSuppliers = true;
    private bool _loadingProducts  = true;
    private decimal SubTotal { get { return _items.Sum(i => i.Quantity * i.UnitCost); } }
    /// <summary>
    /// TaxRate is a percentage. For example, a subtotal of 200.00 at 7.5 gives 15.00, rounded to
    /// two decimals.
    /// </summary>
    private decimal EstTax { get { return Math.Round(SubTotal * PosLocale.Current.TaxRate / 100.0M, 2); } }
    private bool CanSubmit
    {
        get
        {
            // Unit cost may be zero. Only the product and a positive quantity are required on each
            // item.
            if (!string.IsNullOrEmpty(_supplierId) && _items.Any())
                return _items.All(i => !string.IsNullOrEmpty(i.ProductId) && i.Quantity > 0);
            return false;
        }
    }
    protected override async Task OnInitializedAsync()
    {
        Task<List<SupplierDto>> suppliersTask = SupplierService.GetByShopAsync(ShopId, "Active");
        Task<List<ProductDto>> productsTask   = ProductService.GetAllAsync(ShopId, status: null, purchasable: true);
        // Both requests run concurrently, so reading .Result afterwards does not block.
        await Task.WhenAll(suppliersTask, productsTask);
        _suppliers        = suppliersTask.Result;
        _products         = productsTask.Result;
        _loadingSuppliers = false;
        _loadingProducts  = false;
        if (!string.IsNullOrEmpty(SupplierId))
            _supplierId = SupplierId;
    }
    /// <summary>
    /// A new item starts with no product, quantity 1 and cost zero.
    /// </summary>
    private void AddItem() { _items.Add(new PurchaseOrderItemRequest("", "", 1, 0.00M)); }
    private void RemoveItem(int index)
    {
        if (index >= 0 && index < _items.Count) _items.RemoveAt(index);
    }
    private void OnProductChanged(int index, string productId)
    {
        if (index < 0 || index >= _items.Count) return;
        // An unknown product id is still stored, but with an empty name and zero cost.
        ProductDto? product = _products.FirstOrDefault(p => p.Id == productId);
        _items[index] = _items[index] with { ProductId = productId, ProductName = product?.Name ?? "", SKU = product?.SKU, UnitCost = product?.CostPrice ?? 0.00M };
    }
    private void UpdateItem(int index, int? qty = null, decimal? cost = null)
    {
        if (index < 0 || index >= _items.Count) return;
        // A null argument keeps the existing value, so quantity and cost can be edited separately.
        _items[index] = _items[index] with { Quantity = qty ?? _items[index].Quantity, UnitCost = cost ?? _items[index].UnitCost };
    }
    private async Task SubmitAsync()
    {
        if (!CanSubmit) return;
        _saving = true;

        // Blank address and notes are sent as null. The order date is sent only when it is
        // backdated.
        var response = await PurchaseOrderService.CreateAsync(new CreatePurchaseOrderRequest(
            ShopId, _supplierId, _items, _expectedDelivery,
            string.IsNullOrWhiteSpace(_deliveryAddress) ? null : _deliveryAddress,
            string.IsNullOrWhiteSpace(_notes) ? null : _notes,
            IsEarlierDay ? _orderDate!.Value.Date : null));

        _saving = false;

        // A null response is treated as failure.
        if (response != null)
        {
            Snackbar.Add($"Order {response.OrderNumber} created", Severity.Success);
            Nav.NavigateTo($"/procurement/purchase-orders/{response.Id}");
        }
        else
        {
            Snackbar.Add("Failed to create purchase order", Severity.Error);
        }
    }
    private bool _saving;
}
