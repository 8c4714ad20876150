using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Lay-byes and their instalments.</summary>
public interface ILaybyeService
{
    /// <summary>The lay-bye after the instalment; throws with the server's reason when it is refused.</summary>
    Task<LaybyeContractDto?> RecordInstalmentAsync(string contractId, LaybyeInstalmentRequest request);
}
