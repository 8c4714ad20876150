namespace belvaTo.Shared.Models.DTOs;

/// <summary>A customer's laundry brought in: its lines, when it is due and what is still owed.</summary>
public class LaundryOrderDto
{
    public string Id { get; set; } = "";
    public string OrderNumber { get; set; } = "";
    public string? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string Status { get; set; } = "";
    public List<LaundryLineDto> Lines { get; set; } = [];
    public DateTime ReceivedAt { get; set; }
    public DateTime DueAt { get; set; }
    public decimal Total { get; set; }
    public decimal Balance { get; set; }
    public int Pieces => Lines.Sum(l => l.Pieces);
    /// <summary>Still at the shop: neither collected nor cancelled.</summary>
    public bool IsOpen => Status is not ("Collected" or "Cancelled");
    public bool IsReady => Status == "Ready";
}

/// <summary>The stages an order goes through, as the customer is told them.</summary>
public static class LaundryStages
{
    public static string Label(string stage) => stage == "Ready" ? "Ready to collect" : stage;
}

public class LaundryLineDto
{
    public string Service { get; set; } = "";
    public int Pieces { get; set; }
    public decimal? Kg { get; set; }
    public string? Notes { get; set; }
    public decimal Price { get; set; }
}
