namespace belvaTo.Shared.Models.DTOs;

/// <summary>What a till's screen shows right now, sent live to the owner and the customer display.</summary>
public class TillCartSnapshotDto
{
    /// <summary>The till, by the id of the cashier working it; the server sets it.</summary>
    public string TillId { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string CashierName { get; set; } = "";
    public string RegisterName { get; set; } = "";
    /// <summary>"idle", "cart" or "paid".</summary>
    public string State { get; set; } = "idle";
    public List<TillCartLineDto> Items { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal Tax { get; set; }
    public decimal Discount { get; set; }
    public decimal Total { get; set; }
    public string? CustomerName { get; set; }
    public TillSaleDto? LastSale { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public class TillCartLineDto
{
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal Discount { get; set; }
    public decimal LineTotal { get; set; }
}

public class TillSaleDto
{
    public string TransactionId { get; set; } = "";
    public string TransactionNumber { get; set; } = "";
    public decimal Total { get; set; }
    public string Method { get; set; } = "";
    public decimal Change { get; set; }
    public DateTime At { get; set; }
}
