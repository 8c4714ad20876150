using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Lay-byes: goods put away against instalments.</summary>
public interface ILaybyeApi
{
    /// <summary>Takes an instalment; refused above the balance or on a lay-bye already paid up.</summary>
    [Post("/api/laybyes/{contractId}/instalments")]
    Task<ApiResponse<LaybyeContractDto>> RecordInstalmentAsync(string contractId, [Body] LaybyeInstalmentRequest request);
}
