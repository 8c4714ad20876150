namespace belvaTo.Shared.Models.DTOs;

/// <summary>A lay-bye: goods put away for a customer until the instalments pay their value.</summary>
public class LaybyeContractDto
{
    public string Id { get; set; } = "";
    public string ContractNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal TotalValue { get; set; }
    /// <summary>The deposit and every instalment so far.</summary>
    public decimal TotalPaid { get; set; }
    /// <summary>"Active" until it is paid up, then "Completed".</summary>
    public string Status { get; set; } = "Active";
    public decimal Balance => Math.Max(0, TotalValue - TotalPaid);
    public decimal PercentagePaid => TotalValue <= 0 ? 100 : Math.Min(100, Math.Round(TotalPaid / TotalValue * 100, 1));
}

/// <summary>One instalment on a lay-bye; cash goes into DrawerSessionId's drawer when given.</summary>
public record LaybyeInstalmentRequest(decimal Amount, string PaymentMethod, string? Reference, string? DrawerSessionId);
