namespace belvaTo.Shared.Models.DTOs;

/// <summary>A bar or table bill kept open while the guest orders.</summary>
public class TabDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"Open", "Held", "Paid" or "Cancelled".</summary>
    public string Status { get; set; } = "Open";
    public decimal Total { get; set; }
    public DateTime OpenedAt { get; set; }
}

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
