namespace belvaTo.Shared.Models.DTOs;

/// <summary>A sale's receipt as the shop prints and sends it.</summary>
public class ReceiptDto
{
    public ReceiptDto() { }

    /// <summary>A receipt read from the server's raw form, or built from the sale.</summary>
    public ReceiptDto(string id, string transactionId, string receiptNumber, string shopName, string? cashierName, List<ReceiptLineDto> lines,
        decimal subtotal, decimal taxAmount, decimal discountAmount, decimal totalAmount, decimal amountTendered, decimal changeAmount, DateTime issuedAt)
    {
        Id = id; TransactionId = transactionId; ReceiptNumber = receiptNumber; ShopName = shopName; CashierName = cashierName; Lines = lines;
        Subtotal = subtotal; TaxAmount = taxAmount; DiscountAmount = discountAmount; TotalAmount = totalAmount;
        AmountTendered = amountTendered; ChangeAmount = changeAmount; IssuedAt = issuedAt;
    }

    public string Id { get; set; } = "";
    public string TransactionId { get; set; } = "";
    public string ReceiptNumber { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string? CashierName { get; set; }
    public DateTime IssuedAt { get; set; }
    public List<ReceiptLineDto> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountTendered { get; set; }
    public decimal ChangeAmount { get; set; }
}

/// <summary>One line of a receipt.</summary>
public record ReceiptLineDto(string ProductName, decimal Quantity, decimal UnitPrice, decimal LineTotal);

/// <summary>Asks for a sale's receipt to be made in a format, e.g. "Thermal".</summary>
public record GenerateReceiptRequest(string TransactionId, string Format);

/// <summary>A document sent (or not) on a channel; NotConnected when the shop has no account on it.</summary>
public record DeliveryResultDto(bool Sent, string Channel, bool NotConnected, bool Queued, string? Message);

public record SendDocumentRequest(string Channel, string To);

/// <summary>A slip by email; Message goes above the slip.</summary>
public record SlipEmailRequest(string Title, string Text, string To, string? Message = null);

public record SlipDocumentRequest(string Title, string Text);

public record SlipWhatsAppRequest(string ShopId, string Title, string Text, string To, string? Number);

/// <summary>Whether the shop's own WhatsApp number is connected for sending.</summary>
public class WhatsAppStatusDto
{
    public bool Connected { get; set; }
    public string? Number { get; set; }
}
