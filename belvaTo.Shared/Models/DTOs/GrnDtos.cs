namespace belvaTo.Shared.Models.DTOs;

/// <summary>Goods received against a purchase order or a supplier's invoice.</summary>
public class GoodsReceivedNoteDto
{
    public string Id { get; set; } = "";
    public string GrnNumber { get; set; } = "";
    public string? PurchaseOrderId { get; set; }
    /// <summary>"Received", "Discrepancy" or "Closed".</summary>
    public string Status { get; set; } = "";
    public bool HasInvoiceDiscrepancy { get; set; }
    public DateTime ReceivedAt { get; set; }
}
