namespace belvaTo.Shared.Models.DTOs;

/// <summary>Goods received against a purchase order or a supplier's invoice.</summary>
public class GoodsReceivedNoteDto
{
    public string Id { get; set; } = "";
    public string GrnNumber { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string? PurchaseOrderId { get; set; }
    public string? PurchaseOrderNumber { get; set; }
    public string? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public List<GrnLineItemRequest> Lines { get; set; } = [];
    public string? DeliveryNoteNumber { get; set; }
    public string? SupplierInvoiceNumber { get; set; }
    public decimal? InvoicedAmount { get; set; }
    /// <summary>What the lines come to at their cost.</summary>
    public decimal Total { get; set; }
    public string? Notes { get; set; }
    /// <summary>True once its lines are in stock.</summary>
    public bool Confirmed { get; set; }
    /// <summary>"Draft" until confirmed, then "Received", "Discrepancy" (short, over, damaged) or "Closed".</summary>
    public string Status { get; set; } = "";
    public bool HasInvoiceDiscrepancy { get; set; }
    public DateTime ReceivedAt { get; set; }
}
