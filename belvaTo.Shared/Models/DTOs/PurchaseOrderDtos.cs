namespace belvaTo.Shared.Models.DTOs;

public class PurchaseOrderListItemDto
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? SupplierName { get; set; }
    public string Status { get; set; } = "";
    public decimal Total { get; set; }
    public DateTime OrderDate { get; set; }
    public DateTime? ExpectedDate { get; set; }
    public bool IsOverdue { get; set; }
}
