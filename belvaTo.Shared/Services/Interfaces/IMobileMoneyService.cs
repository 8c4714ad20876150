using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Mobile-money payments.</summary>
public interface IMobileMoneyService
{
    /// <summary>Asks the customer's phone to approve the payment; null when the provider refused.</summary>
    Task<MobileMoneySessionDto?> RequestMtnPaymentAsync(MoMoPaymentRequest request);
    Task<MobileMoneySessionDto?> GetSessionStatusAsync(string sessionId);
}
