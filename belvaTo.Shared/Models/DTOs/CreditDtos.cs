namespace belvaTo.Shared.Models.DTOs;

/// <summary>A customer's credit position at a shop.</summary>
public class CreditSummaryDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>"None" (never given credit), "Active", "Suspended" or "Blocked".</summary>
    public string Status { get; set; } = "None";
    public bool ShopCreditEnabled { get; set; }
    public bool CanBuyOnCredit { get; set; }
    public string? CannotBuyReason { get; set; }
    public decimal Outstanding { get; set; }
    public decimal Available { get; set; }
    public decimal OverdueAmount { get; set; }
    public DateTime? NextDueDate { get; set; }
    /// <summary>"Block", "Allow" or "RequireApproval": what a sale that goes over the limit does.</summary>
    public string OverLimitPolicy { get; set; } = "Block";
    /// <summary>The share of the limit, in percent, from which the account is near its limit.</summary>
    public int WarningThresholdPercent { get; set; } = 80;
    public string TermsText { get; set; } = "";
    public string? Warning { get; set; }
}

/// <summary>A credit call's answer: the data, or why there is none.</summary>
public record CreditResult<T>(T? Data, string? Error);

/// <summary>A customer's stored value at the shop.</summary>
public class WalletViewDto
{
    public string CustomerId { get; set; } = "";
    public decimal Balance { get; set; }
}

public record GiveCreditRequest(string? ManagerPin);
