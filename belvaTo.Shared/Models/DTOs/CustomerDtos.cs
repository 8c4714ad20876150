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
    public CustomerAddressDto? Address { get; set; }
    /// <summary>The customer's sales at the shop: how many, their total and the latest.</summary>
    public int TotalTransactions { get; set; }
    public decimal TotalSpent { get; set; }
    public DateTime? LastVisit { get; set; }
}

/// <summary>Where the customer lives; every part optional.</summary>
public record CustomerAddressDto(string? Line1, string? Line2, string? City, string? Province, string? PostalCode, string? Country)
{
    public bool IsEmpty => new[] { Line1, Line2, City, Province, PostalCode, Country }.All(string.IsNullOrWhiteSpace);

    /// <summary>The parts given, on one line.</summary>
    public string OneLine => string.Join(", ", new[] { Line1, Line2, City, Province, PostalCode, Country }.Where(p => !string.IsNullOrWhiteSpace(p)));
}

public record CreateCustomerRequest(string ShopId, string FirstName, string LastName, string? Email, string? Phone, CustomerAddressDto? Address);

public record UpdateCustomerRequest(string FirstName, string LastName, string? Email, string? Phone, CustomerAddressDto? Address);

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
    /// <summary>Every point ever earned; the tier follows it.</summary>
    public int LifetimePoints { get; set; }
    public decimal EarnMultiplier { get; set; } = 1m;
    public string? NextTier { get; set; }
    public int? PointsToNextTier { get; set; }
    /// <summary>What the current points pay.</summary>
    public decimal RedemptionValue { get; set; }
    public DateTime? ExpiresOn { get; set; }
    /// <summary>Newest first.</summary>
    public List<LoyaltyHistoryItemDto> History { get; set; } = [];
}

public class LoyaltyHistoryItemDto
{
    public DateTime At { get; set; }
    public string Description { get; set; } = "";
    public int Points { get; set; }
}

/// <summary>Points given (positive) or taken (negative) by staff, with the reason.</summary>
public record AdjustPointsRequest(string CustomerId, int Points, string Reason);

public class PointsAdjustmentDto
{
    public int NewBalance { get; set; }
}

/// <summary>The shop's loyalty programme: its rules, tiers and figures.</summary>
public class LoyaltyProgramDto
{
    /// <summary>The owner has saved the programme at least once.</summary>
    public bool Configured { get; set; }
    public bool IsActive { get; set; }
    public bool Running => Configured && IsActive;
    /// <summary>Rewards suit the shop's kind of business.</summary>
    public bool Available { get; set; } = true;
    public string ProgramName { get; set; } = "";
    public decimal PointsPerRand { get; set; }
    public decimal MinimumEarnAmount { get; set; }
    public int PointsPerRandRedemption { get; set; } = 100;
    public int MinimumRedemptionPoints { get; set; }
    public decimal MaxRedemptionPct { get; set; }
    /// <summary>0: points never expire.</summary>
    public int PointsExpireAfterMonths { get; set; }
    public int SignupBonusPoints { get; set; }
    public bool BirthdayBonusEnabled { get; set; }
    public int BirthdayBonusPoints { get; set; }
    public List<LoyaltyTierDto> Tiers { get; set; } = [];
    /// <summary>What a customer gets back, in percent of what they spend, at the first tier.</summary>
    public decimal GiveBackPercent { get; set; }
    public int Members { get; set; }
    public int OutstandingPoints { get; set; }
    public decimal OutstandingValue { get; set; }
    public int IssuedLast30Days { get; set; }
    public int RedeemedLast30Days { get; set; }
    public int ExpiredLast30Days { get; set; }
}

public class LoyaltyTierDto
{
    public string Name { get; set; } = "";
    public int MinimumPoints { get; set; }
    public decimal EarnMultiplier { get; set; } = 1m;
}

public record TierRequest(string Name, int MinimumPoints, decimal EarnMultiplier);

public record ConfigureLoyaltyRequest(bool IsActive, string ProgramName, decimal PointsPerRand, decimal MinimumEarnAmount,
    int PointsPerRandRedemption, int MinimumRedemptionPoints, decimal MaxRedemptionPct, int SignupBonusPoints,
    bool BirthdayBonusEnabled, int BirthdayBonusPoints, string? Terms, List<TierRequest> Tiers, int PointsExpireAfterMonths);
