namespace belvaTo.Shared.Models.DTOs;

public class TransactionDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string TransactionNumber { get; set; } = "";
    public DateTime TransactionDate { get; set; }
    public string? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CashierId { get; set; }
    public string? CashierName { get; set; }
    /// <summary>"Sale", or "Refund" for a refund recorded as its own row.</summary>
    public string Type { get; set; } = "Sale";
    public string PaymentMethod { get; set; } = "";
    /// <summary>The tenders, several for a split payment.</summary>
    public List<PaymentDto> Payments { get; set; } = [];
    public decimal ChangeAmount { get; set; }
    /// <summary>True once the cloud has the sale.</summary>
    public bool IsSynced { get; set; }
    /// <summary>"Completed", "PartialRefund", "Refunded" or "Voided".</summary>
    public string Status { get; set; } = "";
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal Total => TotalAmount;
    public List<TransactionItemDto> Items { get; set; } = [];
}

public class TransactionItemDto
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
}

public class PaymentDto
{
    public string Method { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
}
