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

    [Get("/api/payroll/runs/{runId}")]
    Task<ApiResponse<PayRunDto>> GetRunAsync(string runId);

    [Get("/api/payroll/runs/{runId}/payslips")]
    Task<ApiResponse<List<PayslipDto>>> GetPayslipsAsync(string runId);

    /// <summary>Moves a run on a step: Approved (400 while a payslip has time to review), then Finalised, which locks it.</summary>
    [Post("/api/payroll/runs/{runId}/status")]
    Task<ApiResponse<PayRunDto>> SetRunStatusAsync(string runId, PayRunStatus status);

    [Get("/api/payroll/{shopId}/emp201")]
    Task<ApiResponse<Emp201Dto>> GetEmp201Async(string shopId, int year, int month);

    [Get("/api/payroll/{shopId}/supplier-payouts")]
    Task<ApiResponse<List<SupplierPayoutBatchDto>>> GetSupplierPayoutsAsync(string shopId);

    [Post("/api/payroll/supplier-payouts")]
    Task<ApiResponse<SupplierPayoutBatchDto>> CreateSupplierPayoutAsync([Body] SupplierPayoutRequest request);
}
