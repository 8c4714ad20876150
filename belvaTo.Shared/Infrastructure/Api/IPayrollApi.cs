using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IPayrollApi
{
    [Get("/api/payroll/{shopId}/runs")]
    Task<ApiResponse<List<PayRunDto>>> GetRunsAsync(string shopId, int take = 20);
}
