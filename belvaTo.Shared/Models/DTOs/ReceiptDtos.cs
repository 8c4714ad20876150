namespace belvaTo.Shared.Models.DTOs;

/// <summary>A sale's receipt as the shop prints and sends it.</summary>
public class ReceiptDto
{
    public string Id { get; set; } = "";
    public string ReceiptNumber { get; set; } = "";
    public string ShopName { get; set; } = "";
    public string? CashierName { get; set; }
    public DateTime IssuedAt { get; set; }
    public List<TransactionItemDto> Lines { get; set; } = [];
    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AmountTendered { get; set; }
    public decimal ChangeAmount { get; set; }
}

/// <summary>A document sent (or not) on a channel; NotConnected when the shop has no account on it.</summary>
public record DeliveryResultDto(bool Sent, string Channel, bool NotConnected, bool Queued, string? Message);

public record SendDocumentRequest(string Channel, string To);

public record SlipEmailRequest(string Title, string Text, string To);

public record SlipWhatsAppRequest(string ShopId, string Title, string Text, string To, string? Number);

/// <summary>Whether the shop's own WhatsApp number is connected for sending.</summary>
public class WhatsAppStatusDto
{
    public bool Connected { get; set; }
    public string? Number { get; set; }
}
