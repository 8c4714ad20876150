namespace belvaTo.Shared.Quotes;

/// <summary>A priced offer to a customer, held until ValidUntil; a sale made from it marks it Accepted.</summary>
public class QuoteDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? CustomerPhone { get; set; }
    public string? Notes { get; set; }
    public List<QuoteLineDto> Lines { get; set; } = [];
    public decimal Total { get; set; }
    /// <summary>The last day the prices hold.</summary>
    public DateTime ValidUntil { get; set; }
    /// <summary>"Open", "Accepted" (sold), "Expired" or "Cancelled".</summary>
    public string Status { get; set; } = "Open";
    public DateTime CreatedAt { get; set; }
    public string? CreatedByName { get; set; }
    public string? AcceptedTransactionNumber { get; set; }
}

public class QuoteLineDto
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal LineTotal => UnitPrice * Quantity;
}

/// <summary>A new quote, or an open one's changes.</summary>
public record SaveQuoteRequest(string ShopId, string CustomerName, string? CustomerPhone, DateTime ValidUntil, List<QuoteLineDto> Lines, string? Notes);

/// <summary>How a quote's status reads to the shop.</summary>
public static class QuoteStatus
{
    public static string Label(string status) => status == "Accepted" ? "Sold" : status;
}
