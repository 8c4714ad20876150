using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.StockCount;

namespace belvaTo.POS.Hybrid.Features.Manage.Pages;

/// <summary>
/// Count stock: the open stocktake's products, each counted (typed, or a scan adds one) and saved
/// through the stocktake service; offline, a count is kept in the stock count queue and sent once
/// the till is back. With no stocktake open, Start opens one.
/// </summary>
public partial class StockCountPage : ComponentBase
{
    [Inject] private StockCountQueue Queue { get; set; } = default!;

    private string ShopId => Session.ShopId ?? "";

    private StocktakeSessionDto? _session;
    private List<ProductDto> _products = new();
    /// <summary>The count typed or scanned for each product, by product id, as text until saved.</summary>
    private readonly Dictionary<string, string> _counts = new();
    private string _scan = "";
    private bool _loading = true;
    private bool _busy;

    protected override async Task OnInitializedAsync()
    {
        // The shop's products give the barcodes a scan is matched on. Offline there is no
        // stocktake to read (the page says to reconnect), and the device's products stand in.
        if (!AppState.IsOnline) _products = await Products.GetCachedAsync(ShopId);
        else (_session, _products) = (await Stocktake.GetOpenAsync(ShopId), await Products.GetAllAsync(ShopId));
        _loading = false;
    }

    /// <summary>Opens a stocktake of today, as the admin's StartStocktakeDialog does.</summary>
    private async Task StartAsync()
    {
        _busy = true;
        _session = await Stocktake.OpenAsync(new OpenStocktakeRequest(ShopId, DateTime.Today, null, null));
        _busy = false;
        if (_session is null) Ui.Error("Couldn't start a stocktake — one may already be open.");
    }

    /// <summary>A scanner types the code and Enter: the product with that SKU or barcode gets one more.</summary>
    private void OnScanKey(KeyboardEventArgs e)
    {
        if (e.Key != "Enter" || _scan.Trim() is not { Length: > 0 } code) return;
        var barcodeOf = _products.FirstOrDefault(p => p.Barcode == code || p.ExtraBarcodes.Contains(code))?.Id;
        if (_session!.Items.FirstOrDefault(i => string.Equals(i.SKU, code, StringComparison.OrdinalIgnoreCase) || i.ProductId == barcodeOf) is not { } item)
        {
            Ui.Warn($"Nothing in this count has the code {code}.");
            return;
        }
        _counts[item.ProductId] = ((int.TryParse(_counts.GetValueOrDefault(item.ProductId), out var n) ? n : 0) + 1).ToString();
        _scan = "";
    }

    private async Task SaveAsync(StocktakeItemDto item)
    {
        if (!int.TryParse(_counts.GetValueOrDefault(item.ProductId), out var qty) || qty < 0)
        {
            Ui.Warn($"Type or scan the count of {item.ProductName} first.");
            return;
        }
        _busy = true;
        List<StockCountLineDto> lines = [new(item.ProductId, qty)];
        if (!AppState.IsOnline)
        {
            await Queue.EnqueueAsync(_session!.Id, lines);
            Ui.Warn($"{item.ProductName}: {qty} kept on this till; it is sent when the till is back online.");
        }
        else if (!await Stocktake.SubmitCountAsync(_session!.Id, new StockCountRequest(lines, DateTime.UtcNow)))
        {
            Ui.Error($"The count of {item.ProductName} was not taken.");
            _busy = false;
            return;
        }
        else Ui.Success($"{item.ProductName}: {qty} counted");
        item.CountedQty = qty;
        _counts.Remove(item.ProductId);
        _busy = false;
    }
}
