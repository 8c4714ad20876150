using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>Catalogue imports from a CSV or Excel file, run as a job on the server.</summary>
public interface ICatalogImportApi
{
    /// <summary>The CSV header row an import reads.</summary>
    [Refit.Get("/api/catalog-import/template")]
    Task<HttpResponseMessage> GetTemplateAsync();

    /// <summary>Starts an import of the uploaded file (form field "file").</summary>
    [Refit.Post("/api/shops/{shopId}/catalog-import")]
    Task<ApiResponse<ImportJobDto>> ImportAsync(string shopId, [Refit.Body] MultipartFormDataContent content);

    /// <summary>The job's progress and each row's result.</summary>
    [Refit.Get("/api/catalog-import/{jobId}")]
    Task<ApiResponse<ImportJobDto>> GetJobDetailAsync(string jobId);
}
