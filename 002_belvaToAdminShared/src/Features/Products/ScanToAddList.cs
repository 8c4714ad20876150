using System.Text.Json;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Features.Products;

public enum ScanItemStatus { Pending, Found, NotFound, AlreadyExists, Failed }

/// <summary>One scanned barcode on its way to becoming a product; the *Edited flags keep what the
/// shop typed from being overwritten by a lookup that lands later.</summary>
public class ScannedItem
{
    public string Key { get; set; } = Guid.NewGuid().ToString("N");
    public string Code { get; set; } = "";
    /// <summary>How many times the code was scanned.</summary>
    public int Count { get; set; } = 1;
    public ScanItemStatus Status { get; set; }
    public string Name { get; set; } = "";
    public bool NameEdited { get; set; }
    public decimal? Price { get; set; }
    public bool PriceEdited { get; set; }
    public decimal? CostPrice { get; set; }
    public int? Stock { get; set; }
    public bool StockEdited { get; set; }
    public string? Emoji { get; set; }
    public bool EmojiEdited { get; set; }
    public string? CategoryId { get; set; }
    public string? NewCategoryName { get; set; }
    public bool CategoryEdited { get; set; }
    public decimal? SuggestedPrice { get; set; }
    public decimal? PriceLow { get; set; }
    public decimal? PriceHigh { get; set; }
    public string? PriceBasis { get; set; }
    public bool IsAiPrice { get; set; }
    public string? ExistingProductId { get; set; }
    public string? ExistingName { get; set; }
    public decimal? ExistingPrice { get; set; }
    public string? Error { get; set; }
}

/// <summary>The scan-to-add list: scanned codes, newest first, each card filled by its lookup
/// and by the shop, until the ready ones are created in one go.</summary>
public class ScanToAddList
{
    public List<ScannedItem> Items { get; set; } = [];

    public IEnumerable<ScannedItem> Ready => Items.Where(i =>
        i.Status is ScanItemStatus.Found or ScanItemStatus.NotFound or ScanItemStatus.Failed && Problem(i) is null);

    /// <summary>Every scan, repeats included.</summary>
    public int ScannedCount => Items.Sum(i => i.Count);

    public int LookingUpCount => Items.Count(i => i.Status == ScanItemStatus.Pending);

    public static string StorageKey(string shopId) => $"scan_to_add_{shopId}";

    /// <summary>What stops the card being added, or null.</summary>
    public static string? Problem(ScannedItem i) =>
        string.IsNullOrWhiteSpace(i.Name) ? "Type the product's name."
        : i.Price is not > 0 ? "Set a selling price."
        : null;

    /// <summary>A new card for a new code, or one more count on the card that has it; a null item
    /// for a code that isn't a barcode (letters, digits and dashes, 4 to 64 of them).</summary>
    public (ScannedItem? Item, bool IsNew) Add(string? code)
    {
        code = code?.Trim();
        if (code is not { Length: >= 4 and <= 64 } || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            return (null, false);
        if (Items.FirstOrDefault(i => i.Code == code) is { } seen)
        {
            seen.Count++;
            if (!seen.StockEdited)
                seen.Stock = seen.Count;
            return (seen, false);
        }
        var item = new ScannedItem { Code = code };
        Items.Insert(0, item);
        return (item, true);
    }

    /// <summary>Fills the card from its lookup, leaving what the shop already typed.</summary>
    public void ApplyLookup(string key, BarcodeLookupDto found, List<(string Id, string Name)> categories)
    {
        if (Items.FirstOrDefault(i => i.Key == key) is not { } item)
            return;
        item.Error = null;
        item.Status = found.ExistingProductId is not null ? ScanItemStatus.AlreadyExists
            : found.Found ? ScanItemStatus.Found : ScanItemStatus.NotFound;
        item.ExistingProductId = found.ExistingProductId;
        item.ExistingName = found.ExistingName;
        item.ExistingPrice = found.ExistingPrice;
        item.SuggestedPrice = found.SuggestedPrice;
        item.PriceLow = found.PriceLow;
        item.PriceHigh = found.PriceHigh;
        item.PriceBasis = found.PriceBasis;
        item.IsAiPrice = found.IsAiPrice;
        if (!item.NameEdited && !string.IsNullOrWhiteSpace(found.Name))
            item.Name = found.Name;
        if (!item.PriceEdited && found.SuggestedPrice is not null)
            item.Price = found.SuggestedPrice;
        if (!item.EmojiEdited && !string.IsNullOrWhiteSpace(found.Emoji))
            item.Emoji = found.Emoji;
        if (!item.CategoryEdited && !string.IsNullOrWhiteSpace(found.CategoryName))
        {
            var match = categories.FirstOrDefault(c => string.Equals(c.Name, found.CategoryName, StringComparison.OrdinalIgnoreCase));
            item.CategoryId = match.Id;
            item.NewCategoryName = match.Id is null ? found.CategoryName : null;
        }
    }

    public void LookupFailed(string key, string message)
    {
        if (Items.FirstOrDefault(i => i.Key == key) is not { } item)
            return;
        item.Status = ScanItemStatus.Failed;
        item.Error = message;
    }

    public List<ScanBulkItemRequest> ToRequest() => Ready
        .Select(i => new ScanBulkItemRequest(i.Code, i.Name.Trim(), i.Price!.Value, i.CostPrice, i.CategoryId, i.NewCategoryName, i.Stock, i.Emoji))
        .ToList();

    /// <summary>Takes the created cards off the list, marks the skipped ones as already sold and
    /// puts each failure on its card; answers what was created.</summary>
    public List<ScanBulkItemResultDto> ApplyResults(BulkFromScanResultDto results)
    {
        var created = new List<ScanBulkItemResultDto>();
        foreach (var result in results.Items)
        {
            if (Items.FirstOrDefault(i => i.Code == result.Code) is not { } item)
                continue;
            switch (result.Status)
            {
                case "Created":
                    Items.Remove(item);
                    created.Add(result);
                    break;
                case "Skipped":
                    item.Status = ScanItemStatus.AlreadyExists;
                    item.ExistingProductId = result.ProductId;
                    item.ExistingName = result.Name;
                    break;
                default:
                    item.Error = result.Error ?? "This one could not be added.";
                    break;
            }
        }
        return created;
    }

    public void Remove(string key) => Items.RemoveAll(i => i.Key == key);

    public void Clear() => Items.Clear();

    public string Serialize() => JsonSerializer.Serialize(Items);

    /// <summary>The stored list; an empty one when nothing (or nothing readable) is stored.</summary>
    public static ScanToAddList Deserialize(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new();
        try
        {
            return new() { Items = JsonSerializer.Deserialize<List<ScannedItem>>(json) ?? [] };
        }
        catch (JsonException)
        {
            return new();
        }
    }
}
