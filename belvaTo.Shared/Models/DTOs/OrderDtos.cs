namespace belvaTo.Shared.Models.DTOs;

/// <summary>An order a customer sent in on WhatsApp.</summary>
public class WhatsAppOrderDto
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? Phone { get; set; }
    /// <summary>"New", "Accepted", "Ready", "Collected" or "Cancelled".</summary>
    public string Status { get; set; } = "New";
    public List<OrderLineDto> Items { get; set; } = [];
    public decimal Total { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>A SmartDine order from a table or the kiosk.</summary>
public class SmartDineOrderDto
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? TableNumber { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>"Placed", "Preparing", "Ready", "Served", "Paid" or "Cancelled".</summary>
    public string Status { get; set; } = "Placed";
    public List<OrderLineDto> Items { get; set; } = [];
    public decimal Total { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class OrderLineDto
{
    public string? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
}
