using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class ReceiptService(IReceiptApi api) : IReceiptService
{
    public async Task<bool> EmailAsync(string transactionId, string email)
    {
        try { return (await api.SendSaleReceiptAsync(transactionId, new SendDocumentRequest("email", email))).Data?.Sent == true; }
        catch (Exception ex) when (ex is HttpRequestException or Refit.ApiException) { return false; }
    }
}
