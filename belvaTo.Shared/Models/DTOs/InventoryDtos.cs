namespace belvaTo.Shared.Models.DTOs;

/// <summary>One stock movement: how many of a product came in or went out, why, and the stock after it.</summary>
public class InventoryDto
{
    public string Id { get; set; } = "";
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    /// <summary>"StockIn", "StockOut" (a sale), "Damage", "Shrinkage", "Return", "Adjustment" or "SupplierReturn".</summary>
    public string MovementType { get; set; } = "";
    /// <summary>How many, always positive; IsIn and Delta give the direction.</summary>
    public int Quantity { get; set; }
    public bool IsIn { get; set; }
    public int Delta => IsIn ? Quantity : -Quantity;
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public string? CreatedByName { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>The product's stock once the movement was made.</summary>
    public int? CurrentStock { get; set; }
}

/// <summary>A stock change with its reason; Inbound sets the direction where the type alone doesn't (a return, a count correction).
/// OperationId makes a repeated send count once.</summary>
public record RecordMovementRequest(string ShopId, string ProductId, int Quantity, string MovementType, string? Reference, string? Notes,
    bool? Inbound, string? OperationId);

public record BulkAdjustItem(string ProductId, int NewQuantity);

/// <summary>Sets each product's stock to an exact count, for one reason.</summary>
public record BulkAdjustRequest(string ShopId, List<BulkAdjustItem> Items, string Reason);

public class SupplierDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string Name { get; set; } = "";
    public string? TradingAs { get; set; }
    public string? RegistrationNo { get; set; }
    public string? VatNumber { get; set; }
    public string? ContactName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? WhatsApp { get; set; }
    public int PaymentTermsDays { get; set; } = 30;
    public int LeadTimeDays { get; set; } = 7;
    public decimal MinimumOrderAmount { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNo { get; set; }
    public string? BankBranchCode { get; set; }
    public string? Notes { get; set; }
    /// <summary>"Active" or "Inactive".</summary>
    public string Status { get; set; } = "Active";
}

public record CreateSupplierRequest(string ShopId, string Name, string? TradingAs, string? RegistrationNo, string? VatNumber, string? ContactName,
    string? Email, string? Phone, string? WhatsApp, int PaymentTermsDays, int LeadTimeDays, decimal MinimumOrderAmount, string? BankName,
    string? BankAccountNo, string? BankBranchCode, string? Notes);

public record UpdateSupplierRequest(string Name, string? TradingAs, string? Email, string? Phone, string? WhatsApp, int PaymentTermsDays,
    int LeadTimeDays, decimal MinimumOrderAmount, string? Notes, string Status, string? ContactName);

/// <summary>Stock sent back to a supplier, and what they owe back: "Sent" until their credit note comes, then "Credited".</summary>
public class SupplierReturnDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string SupplierName { get; set; } = "";
    public string? GrnNumber { get; set; }
    public string? Notes { get; set; }
    public string Status { get; set; } = "Sent";
    public List<SupplierReturnLineDto> Lines { get; set; } = [];
    public decimal Total { get; set; }
    public string? SupplierCreditNoteNumber { get; set; }
    public decimal? CreditedAmount { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class SupplierReturnLineDto
{
    public string ProductId { get; set; } = "";
    public string ProductName { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>Already taken off stock (as damaged), so the return doesn't take it off again.</summary>
    public bool AlreadyWrittenOff { get; set; }
}

public record SupplierReturnLineRequest(string ProductId, int Quantity, decimal UnitCost, string Reason, bool AlreadyWrittenOff);

public record CreateSupplierReturnRequest(string SupplierId, List<SupplierReturnLineRequest> Lines, string? GrnNumber, string? Notes, string? OperationId);

/// <summary>The supplier's credit note for a return.</summary>
public record SupplierCreditedRequest(string? CreditNoteNumber, decimal Amount);
