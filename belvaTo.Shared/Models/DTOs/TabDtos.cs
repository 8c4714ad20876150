namespace belvaTo.Shared.Models.DTOs;

/// <summary>A bar or table bill kept open while the guest orders.</summary>
public class TabDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string TabNumber { get; set; } = "";
    public string? TableNumber { get; set; }
    public string? CustomerName { get; set; }
    public string? CashierName { get; set; }
    /// <summary>"Open", "Held", "Paid" or "Cancelled".</summary>
    public string Status { get; set; } = "Open";
    public List<TabItemDto> Items { get; set; } = [];
    public decimal DiscountAmount { get; set; }
    /// <summary>The tax held in the total (prices include it).</summary>
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public int ActiveItemCount => (int)Items.Where(i => !i.IsRemoved).Sum(i => i.Quantity);
    public DateTime OpenedAt { get; set; }
    /// <summary>The order it was opened for, when it came from one.</summary>
    public string? OrderId { get; set; }
    /// <summary>The sale recorded when it was closed.</summary>
    public string? TransactionId { get; set; }
}

/// <summary>One line on a tab; a removed line stays on it, struck off.</summary>
public class TabItemDto
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public bool IsRemoved { get; set; }
}

/// <summary>Closes a tab with one payment.</summary>
public record CloseTabRequest(string PaymentMethod, decimal AmountTendered);

/// <summary>Adds one of a product to a tab.</summary>
public record AddTabItemRequest(string ProductId);

/// <summary>Takes an amount off a tab with a manager's PIN.</summary>
public record TabDiscountRequest(decimal Amount, bool IsPercentage, string? ManagerPin);

/// <summary>Items of a tab sent to the kitchen.</summary>
public class KitchenOrderDto
{
    public string Id { get; set; } = "";
    public string TabId { get; set; } = "";
    public List<KitchenItemDto> Items { get; set; } = [];
}

public class KitchenItemDto
{
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    /// <summary>"Sent", "Preparing", "Ready" or "Served".</summary>
    public string Status { get; set; } = "Sent";
}

/// <summary>One guest's share of a split tab.</summary>
public record SplitBillPart(string Label, decimal Amount, List<string> Items);
