using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface IPayrollApi
{
    [Get("/api/payroll/{shopId}/runs")]
    Task<ApiResponse<List<PayRunDto>>> GetRunsAsync(string shopId, int take = 20);

    /// <summary>The countries' payroll rule packs.</summary>
    [Get("/api/payroll/countries")]
    Task<ApiResponse<List<PayrollCountryDto>>> GetCountriesAsync();

    /// <summary>The next period to pay at a frequency: the day after the last run's, or this week or month.</summary>
    [Get("/api/payroll/{shopId}/suggest")]
    Task<ApiResponse<PeriodSuggestionDto>> SuggestAsync(string shopId, PayFrequency frequency);

    /// <summary>Makes the run and calculates its payslips from the period's hours, leave, loans and pay items.</summary>
    [Post("/api/payroll/runs")]
    Task<ApiResponse<PayRunDto>> CreateRunAsync([Body] CreatePayRunRequest request);

    [Get("/api/payroll/{shopId}/emp201")]
    Task<ApiResponse<Emp201Dto>> GetEmp201Async(string shopId, int year, int month);

    [Post("/api/payroll/supplier-payouts")]
    Task<ApiResponse<SupplierPayoutBatchDto>> CreateSupplierPayoutAsync([Body] SupplierPayoutRequest request);
}
