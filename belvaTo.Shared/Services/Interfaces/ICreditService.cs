using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Customer credit accounts.</summary>
public interface ICreditService
{
    Task<CreditResult<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId);
    Task<CreditResult<WalletViewDto>> GetWalletAsync(string shopId, string customerId);
    /// <summary>Opens credit for the customer at the till; a cashier sends a manager's PIN.</summary>
    Task<CreditResult<CreditSummaryDto>> GiveCreditAtTillAsync(string shopId, string customerId, string? managerPin);
}
