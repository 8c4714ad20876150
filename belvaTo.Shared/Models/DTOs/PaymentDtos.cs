namespace belvaTo.Shared.Models.DTOs;

/// <summary>A way the shop takes money: Category is "Cash", "Card", "MobileMoney", "BankTransfer", "QrWallet" or "OnAccount";
/// Integration names the provider the till talks to ("snapscan", "zapper", "momo", "yoco"), or null.</summary>
public record PaymentMethodDto(string Code, string Name, string Category, bool RequiresReference, string? Integration = null);

/// <summary>One tender of a sale; Notes carries a card machine's payment id.</summary>
public record PaymentRequest(string PaymentMethod, decimal Amount, string? Reference, string? Notes);

/// <summary>One line of a sale; DiscountAmount is taken off each unit.</summary>
public record TransactionItemRequest(string ProductId, decimal Quantity, decimal UnitPrice, decimal DiscountAmount, string ProductName,
    string? SKU, decimal? OriginalPrice, string? PriceApproval, string? TaxCategory, string? SpecialName, decimal? NormalPrice);

/// <summary>A sale as the till rings it up.</summary>
public record ProcessTransactionRequest(string ShopId, string UserId, string? ShiftId, string? DrawerSessionId, List<TransactionItemRequest> Items,
    List<PaymentRequest> Payments, string? CustomerId, decimal DiscountAmount, string? CashierName, SaleApproval? DiscountApproval,
    DateTime? PaperSaleDate, string? PaperSaleApproval, string? QuoteId)
{
    /// <summary>Made on the till, so a sale sent twice (offline, then again) is stored once.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string? TransactionNumber { get; init; }
    public DateTime TransactionDate { get; init; } = DateTime.UtcNow;
}

/// <summary>A sale saved on the till first: the sale, and whether the cloud has it yet.</summary>
public record LocalFirstResult(TransactionDto Transaction, bool Synced, string? Error);

/// <summary>A card payment on the card machine: Status "Pending", "Paid", "Declined", "Cancelled" or "Expired".</summary>
public class CardPaymentDto
{
    public string Id { get; set; } = "";
    public decimal Amount { get; set; }
    public string Status { get; set; } = "Pending";
    public string? Description { get; set; }
    public string? FailureReason { get; set; }
    /// <summary>The machine's own screen, when it has one.</summary>
    public string? RedirectUrl { get; set; }
    public bool IsPaid => Status == "Paid";
    public bool IsOpen => Status == "Pending";
}

public record CardPaymentRequest(decimal Amount, string? RegisterId);

public record QrSessionRequest(string ShopId, string Reference, decimal Amount);

/// <summary>A QR payment waiting for the customer: Status "Pending", "Paid", "Expired" or "Cancelled".</summary>
public class QrPaymentSessionDto
{
    public string Id { get; set; } = "";
    public string Provider { get; set; } = "";
    public decimal Amount { get; set; }
    public string Status { get; set; } = "Pending";
    public string? QrContent { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public record MoMoPaymentRequest(string ShopId, string Reference, string Phone, decimal Amount);

/// <summary>A mobile-money request sent to the customer's phone: Status "Pending", "Paid", "Failed" or "Expired".</summary>
public class MobileMoneySessionDto
{
    public string Id { get; set; } = "";
    public decimal Amount { get; set; }
    public string Phone { get; set; } = "";
    public string Status { get; set; } = "Pending";
}
