namespace belvaTo.Shared.Models.DTOs;

/// <summary>Money the business paid out that is not stock: rent, electricity, repairs…</summary>
public class ExpenseDto
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public decimal Amount { get; set; }
    public string? VendorName { get; set; }
    /// <summary>The slip photo kept with the expense, if one was taken.</summary>
    public string? ReceiptPhotoId { get; set; }
    /// <summary>The day it was paid.</summary>
    public DateTime ExpenseDate { get; set; }
    /// <summary>When it was recorded.</summary>
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Records an expense. A tax invoice without a tax amount has it worked out at the shop's rate;
/// <c>ReceiptImageUrl</c> is the address a slip scan gave for its photo.
/// </summary>
public record CreateExpenseRequest(string ShopId, string Category, string Description, decimal Amount, bool HasTaxInvoice, decimal? TaxAmount,
    string? PaymentMethod, string? VendorName, string? VendorVatNumber, string? Reference, string? ReceiptImageUrl, DateTime? ExpenseDate,
    string? CashDrawerId, bool IsPaid);

/// <summary>A slip photo kept by the server, and what it could read from it.</summary>
public class ReceiptScanDto
{
    public string PhotoId { get; set; } = "";
    /// <summary>Where the photo is kept; saved with the expense.</summary>
    public string ReceiptImageUrl { get; set; } = "";
    /// <summary>What was read; null when nothing could be.</summary>
    public ReceiptReadDto? Read { get; set; }
    /// <summary>A line for the person scanning: what was found, or what to fill in by hand.</summary>
    public string? Message { get; set; }
}

/// <summary>The fields read off a till slip; each is null when the slip did not show it.</summary>
public class ReceiptReadDto
{
    public string? Description { get; set; }
    public string? Category { get; set; }
    public string? Vendor { get; set; }
    public string? VendorVatNumber { get; set; }
    public decimal? Total { get; set; }
    public decimal? Vat { get; set; }
    public DateTime? Date { get; set; }
    public string? Reference { get; set; }
}
