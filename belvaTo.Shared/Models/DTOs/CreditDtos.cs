namespace belvaTo.Shared.Models.DTOs;

/// <summary>A customer's credit position at a shop.</summary>
public class CreditSummaryDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
}
