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

    /// <summary>One sale with its lines, payments and refunds, or null.</summary>
    Task<TransactionDto?> GetByIdAsync(string id);

    /// <summary>Refunds lines of a sale; the refund made, or why not.</summary>
    Task<(RefundResultDto? Result, string? Error)> RefundAsync(string transactionId, RefundRequest request);
    /// <summary>The shop's sales in the cloud whose number holds <paramref name="number"/>, on any day.</summary>
    Task<List<TransactionDto>> FindByNumberAsync(string shopId, string number);
    /// <summary>Voids a sale; whether it was voided, or why not.</summary>
    Task<(bool Ok, string? Error)> VoidAsync(string transactionId, VoidRequest request);
}
