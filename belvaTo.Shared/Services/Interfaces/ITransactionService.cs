using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Sales: recording, reading, refunding.</summary>
public interface ITransactionService
{
    /// <summary>The shop's sales kept on this device since <paramref name="fromDate"/>, newest first.</summary>
    Task<List<TransactionDto>> GetLocalAsync(string shopId, DateTime? fromDate = null, int take = int.MaxValue);

    /// <summary>Saves the sale on this device and sends it; offline it waits in the sync queue. A refusal from the cloud is
    /// answered in Error and nothing is kept.</summary>
    Task<LocalFirstResult> ProcessLocalFirstAsync(ProcessTransactionRequest request);

    /// <summary>One page of the shop's sales in the cloud between two UTC times, newest first; empty when the server refuses.</summary>
    Task<PagedResult<TransactionDto>> GetByShopAsync(string shopId, DateTime? from = null, DateTime? to = null, int page = 1, int pageSize = 50);
}
