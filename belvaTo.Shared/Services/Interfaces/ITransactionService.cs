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
}
