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
    /// <summary>The drawer its cash went into.</summary>
    public string? DrawerSessionId { get; set; }
    /// <summary>True once the cloud has the sale.</summary>
    public bool IsSynced { get; set; }
    /// <summary>"Completed", "PartialRefund", "Refunded" or "Voided".</summary>
    public string Status { get; set; } = "";
    public decimal Subtotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal RefundedAmount { get; set; }
    public decimal Total => TotalAmount;
    public List<TransactionItemDto> Items { get; set; } = [];
    /// <summary>The refunds made against this sale, oldest first.</summary>
    public List<TransactionRefundDto> Refunds { get; set; } = [];
    public string? Notes { get; set; }
    /// <summary>Who approved the sale's discount, and how (PIN or remote approval).</summary>
    public string? DiscountAuthorisedByName { get; set; }
    public string? DiscountAuthorisedVia { get; set; }
    /// <summary>A sale written on paper and typed in later: when, by whom, and who allowed the back-dating.</summary>
    public bool IsPaperSale { get; set; }
    public DateTime? PaperCapturedAt { get; set; }
    public string? PaperCapturedBy { get; set; }
    public string? PaperAllowedBy { get; set; }
}

public class TransactionItemDto
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>Whole units; a weighed line counts as the units it was rounded up to, its LineTotal stays exact.</summary>
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal { get; set; }
    public string? SKU { get; set; }
    /// <summary>Taken off the whole line.</summary>
    public decimal DiscountAmount { get; set; }
    /// <summary>The price before a manager changed it, and who did.</summary>
    public decimal? OriginalPrice { get; set; }
    public string? PriceOverriddenByName { get; set; }
    /// <summary>The shelf price when the line sold on a special, and the special's name.</summary>
    public decimal? NormalPrice { get; set; }
    public string? PromotionName { get; set; }
}

public class PaymentDto
{
    public string Method { get; set; } = "";
    public decimal Amount { get; set; }
    public string? Reference { get; set; }
    /// <summary>Put on the customer's account rather than paid.</summary>
    public bool OnAccount { get; set; }
}

/// <summary>One refund against a sale: its slip number, the money, and the lines that came back.</summary>
public class TransactionRefundDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public decimal Amount { get; set; }
    public DateTime At { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>How the money went back: "Cash", "Card", "Mobile", "Account" or the sale's own methods.</summary>
    public string Method { get; set; } = "";
    public string? Reference { get; set; }
    public string? ByName { get; set; }
    public List<TransactionRefundLineDto> Lines { get; set; } = [];
}

public class TransactionRefundLineDto
{
    /// <summary>The line's place in the sale's items.</summary>
    public int LineIndex { get; set; }
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal Amount { get; set; }
    public bool Restocked { get; set; }
}

/// <summary>A refund made: the refund, and whether the sale has nothing left to refund.</summary>
public class RefundResultDto
{
    public TransactionRefundDto? Refund { get; set; }
    public string TransactionNumber { get; set; } = "";
    public bool FullyRefunded { get; set; }
}

/// <summary>One line coming back; Restock false keeps it off the shelf (damaged), null puts it back.</summary>
public record RefundLineRequest(string ProductId, int Quantity, int LineIndex, bool? Restock);

/// <summary>A refund as the admin or the till asks for it. OperationId makes a retried refund count once;
/// ManagerPin approves it on a till; cash paid back leaves DrawerSessionId's drawer.</summary>
/// <summary>Why a sale is voided, and the approving manager's PIN.</summary>
public record VoidRequest(string Reason, string? ManagerPin);

public record RefundRequest(string Reason, string? Notes, List<RefundLineRequest> Lines, string Method, string? Reference,
    string OperationId, string? ManagerPin, string? DrawerSessionId);
