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

/// <summary>Why the shop turns an order down; the customer is told.</summary>
public record RejectOrderRequest(string Reason);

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
    /// <summary>"Pending", "Accepted", "Preparing", "InOven", "Ready", then "Collected" (or "Completed"), or "Cancelled".</summary>
    public string Status { get; set; } = "Pending";
    public List<SmartDineItemDto> Items { get; set; } = [];
    public decimal TotalAmount { get; set; }
    public DateTime PlacedAt { get; set; }
    public string? SpecialInstructions { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>"Bar" when a drink is on it (the bar screen shows it), else "Kitchen".</summary>
    public string PrepStation { get; set; } = "Kitchen";
    /// <summary>The wait told to the guest when the order was placed, and when that makes it ready (UTC).</summary>
    public int? PredictedWaitMinutes { get; set; }
    public DateTime? PromisedReadyAt { get; set; }
    public int ElapsedMinutes => (int)(DateTime.UtcNow - PlacedAt).TotalMinutes;
    public bool IsOverdue => Status is not ("Ready" or "Collected" or "Completed" or "Cancelled") && DateTime.UtcNow > PromisedReadyAt;
}

/// <summary>One line of a Smart Dine order.</summary>
public class SmartDineItemDto
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? ImageUrl { get; set; }
    public string? CategoryName { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string? Size { get; set; }
    public string? Customisation { get; set; }
    public string? Notes { get; set; }
}

/// <summary>What a guest sees to order from: the shop's available products by category.</summary>
public class SmartDineMenuDto
{
    public string ShopName { get; set; } = "";
    public string? LogoUrl { get; set; }
    public string? CountryIsoCode { get; set; }
    public List<SmartDineMenuCategoryDto> Categories { get; set; } = [];
}

public class SmartDineMenuCategoryDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<SmartDineMenuItemDto> Items { get; set; } = [];
}

public class SmartDineMenuItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal Price { get; set; }
    public string? ImageUrl { get; set; }
    public bool IsAvailable { get; set; }
}

/// <summary>How long an order would take now; Confidence "High" when the kitchen is quiet, else "Medium" or "Low".</summary>
public class SmartDineWaitPrediction
{
    public int EstimatedMinutes { get; set; }
    public string Confidence { get; set; } = "High";
}

/// <summary>An order as a guest places it; OrderSource "QR" from the kiosk.</summary>
public record PlaceSmartDineOrderRequest(string ShopId, string CustomerName, string? Phone, string? TableNumber, List<SmartDineItemDto> Items,
    string? SpecialInstructions, string OrderSource);

/// <summary>The guest's cart, for a wait prediction.</summary>
public record SmartDineCartRequest(List<SmartDineItemDto> Items);

/// <summary>An order's next status, with why when it is cancelled.</summary>
public record UpdateSmartDineStatusRequest(string Status, string? Reason);

public class OrderLineDto
{
    public string? ProductId { get; set; }
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
}
