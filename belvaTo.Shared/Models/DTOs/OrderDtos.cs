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
    public string? CustomerPhone { get; set; }
    /// <summary>Where it was placed: "QR" (table or kiosk), "Cashier" or "WhatsApp".</summary>
    public string OrderSource { get; set; } = "QR";
    /// <summary>"Pending", "Accepted", "Preparing", "Ready", "Completed" or "Cancelled".</summary>
    public string Status { get; set; } = "Pending";
    public List<OrderLineDto> Items { get; set; } = [];
    public decimal TotalAmount { get; set; }
    public DateTime PlacedAt { get; set; }
}

/// <summary>An order's next status, with why when it is cancelled.</summary>
public record UpdateSmartDineStatusRequest(string Status, string? Reason);

public class OrderLineDto
{
    public string? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
}
