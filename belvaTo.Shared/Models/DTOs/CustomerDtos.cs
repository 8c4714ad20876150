namespace belvaTo.Shared.Models.DTOs;

public class CustomerDto
{
    public string Id { get; set; } = "";
    public string ShopId { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public int LoyaltyPoints { get; set; }
    public string? LoyaltyTier { get; set; }
}

public record CreateCustomerRequest(string ShopId, string FirstName, string LastName, string? Email, string? Phone, string? Address);

/// <summary>What a sale on account did to the customer's account and wallet.</summary>
public class SaleAccountSummaryDto
{
    public string? InvoiceNumber { get; set; }
    public decimal BalanceBefore { get; set; }
    public decimal PaidTowardsOldBalance { get; set; }
    public decimal NewCredit { get; set; }
    public decimal BalanceAfter { get; set; }
    public decimal Available { get; set; }
    public decimal ToWallet { get; set; }
    public decimal WalletUsed { get; set; }
    public decimal WalletAfter { get; set; }
}

/// <summary>A customer's points and tier in the shop's loyalty programme.</summary>
public class CustomerLoyaltyProfileDto
{
    public string CustomerId { get; set; } = "";
    public int CurrentBalance { get; set; }
    public string? Tier { get; set; }
}
