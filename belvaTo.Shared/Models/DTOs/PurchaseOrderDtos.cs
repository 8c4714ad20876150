namespace belvaTo.Shared.Models.DTOs;

public class PurchaseOrderListItemDto
{
    public DateTime CreatedAt { get; set; }
    /// <summary>The day it is expected; the default (year 1) when not set.</summary>
    public DateTime ExpectedDeliveryDate { get; set; }
    public int? DaysUntilDelivery { get; set; }
    public decimal TotalAmount { get; set; }
    public int TotalItemsOrdered { get; set; }
    public int TotalItemsReceived { get; set; }
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? SupplierName { get; set; }
    public string Status { get; set; } = "";
    public decimal Total { get; set; }
    /// <summary>Set only for an order placed on an earlier day than it was entered.</summary>
    public DateTime? OrderDate { get; set; }
    public bool IsOverdue { get; set; }
}

/// <summary>A page of the shop's orders.</summary>
public class PurchaseOrderListDto
{
    public List<PurchaseOrderListItemDto> Orders { get; set; } = [];
    public int TotalCount { get; set; }
}

/// <summary>An order to a supplier: "Draft", "Sent", "Acknowledged", "PartiallyReceived", "Received" or "Cancelled".</summary>
public class PurchaseOrderDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string? SupplierName { get; set; }
    public string Status { get; set; } = "Draft";
    public List<PurchaseOrderItemDto> Items { get; set; } = [];
    public decimal SubTotal { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string? DeliveryAddress { get; set; }
    public string? Notes { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    public string? CancelReason { get; set; }
    /// <summary>Set only for an order placed on an earlier day than it was entered.</summary>
    public DateTime? OrderDate { get; set; }
    /// <summary>The day it is expected; the default (year 1) when not set.</summary>
    public DateTime ExpectedDeliveryDate { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public DateTime? ReceivedAt { get; set; }
}

public class PurchaseOrderItemDto
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string? SKU { get; set; }
    public int Quantity { get; set; }
    public int ReceivedQty { get; set; }
    public decimal UnitCost { get; set; }
    public decimal LineTotal => Quantity * UnitCost;
}

public record PurchaseOrderItemRequest(string ProductId, string ProductName, int Quantity, decimal UnitCost, string? SKU = null);

/// <summary>A new order; OrderDate only for one placed on an earlier day.</summary>
public record CreatePurchaseOrderRequest(string ShopId, string SupplierId, List<PurchaseOrderItemRequest> Items, DateTime? ExpectedDeliveryDate,
    string? DeliveryAddress, string? Notes, DateTime? OrderDate);

public record RecordSupplierInvoiceRequest(string InvoiceNumber);

/// <summary>Moves an order to a status, e.g. "Cancelled" with the reason.</summary>
public record TransitionPurchaseOrderStatusRequest(string Status, string? Reason);

/// <summary>One line of a delivery: what arrived and in what condition ("Good", "Damaged", "Short", …).</summary>
public record GrnLineItemRequest(string ProductId, int ReceivedQty, string ProductName, decimal UnitCost, string Condition, string? Notes);

/// <summary>A delivery booked in, against an order or on its own; stock moves only when it is confirmed.</summary>
public record CreateGrnRequest(string ShopId, string? PurchaseOrderId, List<GrnLineItemRequest> Lines, DateTime? ReceivedAt,
    string? DeliveryNoteNumber = null, string? SupplierInvoiceNumber = null, decimal? InvoicedAmount = null, string? Notes = null);

/// <summary>A payment to a supplier: "Cash", "TillCash" (from a drawer), "Bank" …; Voided with the reason when taken back.</summary>
public class SupplierPaymentDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public decimal Amount { get; set; }
    public string Method { get; set; } = "";
    public string? Reference { get; set; }
    public string? RegisterNumber { get; set; }
    public List<string> GrnIds { get; set; } = [];
    public string? Notes { get; set; }
    public DateTime PaidAt { get; set; }
    public bool IsVoided { get; set; }
    public string? VoidReason { get; set; }
}

public record RecordSupplierPaymentRequest(string SupplierId, decimal Amount, string Method, string OperationId, string? Reference, string? DrawerId,
    List<string>? GrnIds, DateOnly? PaidOn, string? Notes);

public record VoidSupplierPaymentRequest(string Reason);

/// <summary>What the shop owes one supplier: the totals, each unpaid delivery, and where to pay.</summary>
public class SupplierOwedDetailDto
{
    public SupplierOwedSummaryDto Summary { get; set; } = new();
    public List<SupplierOwedDeliveryDto> Deliveries { get; set; } = [];
    public SupplierBankDto? Bank { get; set; }
    /// <summary>The payments made to the supplier, newest first, voided ones too.</summary>
    public List<SupplierPaymentDto> Payments { get; set; } = [];
}

public class SupplierOwedSummaryDto
{
    public string SupplierId { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public decimal Owed { get; set; }
    /// <summary>Owed on deliveries past the supplier's payment terms.</summary>
    public decimal Overdue { get; set; }
    /// <summary>Paid ahead, and credited back on returns, not yet set against a delivery.</summary>
    public decimal Credits { get; set; }
    public int UnpaidDeliveries { get; set; }
}

public class SupplierOwedDeliveryDto
{
    public string GrnId { get; set; } = "";
    public string GrnNumber { get; set; } = "";
    public DateTime ReceivedAt { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    /// <summary>What the delivery came to, what was paid on it, and what is left.</summary>
    public decimal Payable { get; set; }
    public decimal Paid { get; set; }
    public decimal Outstanding { get; set; }
    /// <summary>Past the supplier's payment terms.</summary>
    public bool Overdue { get; set; }
}

public class SupplierBankDto
{
    public string? BankName { get; set; }
    public string? BankAccountNo { get; set; }
    public string? BankBranchCode { get; set; }
}
