/*
 * Wraps the credit API for customer accounts, wallets, invoices, payments, statements, reminders
 * and reports, turning each call into a CreditResult through ApiCalls.ResultAsync. Request objects
 * are built here from loose arguments; for example, a status and reason become a
 * SetCreditStatusRequest. Statement and report downloads go through FileAsync instead, which
 * returns raw bytes on success and the server's envelope message on refusal.
 */
using System.Net.Http.Json;
using belvaTo.Shared.Infrastructure;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Shared.Services.Implementations;

public sealed class CreditService(ICreditApi api) : ICreditService
{
    public Task<CreditResult<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId) => ApiCalls.ResultAsync(() => api.GetSummaryAsync(shopId, customerId));

    public Task<CreditResult<WalletViewDto>> GetWalletAsync(string shopId, string customerId) => ApiCalls.ResultAsync(() => api.GetWalletAsync(shopId, customerId));

    /// <summary>
    /// The manager PIN, which may be null, travels in the request body.
    /// </summary>
    public Task<CreditResult<CreditSummaryDto>> GiveCreditAtTillAsync(string shopId, string customerId, string? managerPin) =>
        ApiCalls.ResultAsync(() => api.GiveCreditAsync(shopId, customerId, new GiveCreditRequest(managerPin)));

    public Task<CreditResult<List<string>>> GetPermissionsAsync(string shopId) => ApiCalls.ResultAsync(() => api.GetPermissionsAsync(shopId));

    public Task<CreditResult<CreditAccountDetailDto>> GetAccountAsync(string shopId, string customerId) => ApiCalls.ResultAsync(() => api.GetAccountAsync(shopId, customerId));

    public Task<CreditResult<CreditSummaryDto>> UpdateAccountAsync(string shopId, string customerId, UpdateCreditAccountRequest request) =>
        ApiCalls.ResultAsync(() => api.UpdateAccountAsync(shopId, customerId, request));

    public Task<CreditResult<CreditSummaryDto>> SetStatusAsync(string shopId, string customerId, string status, string? reason) =>
        ApiCalls.ResultAsync(() => api.SetStatusAsync(shopId, customerId, new SetCreditStatusRequest(status, reason)));

    public Task<CreditResult<CreditSummaryDto>> AdjustAsync(string shopId, string customerId, decimal amount, string reason) =>
        ApiCalls.ResultAsync(() => api.AdjustAsync(shopId, customerId, new AdjustCreditRequest(amount, reason)));

    public Task<CreditResult<CreditSummaryDto>> CancelInvoiceAsync(string shopId, string invoiceId, string? reason) =>
        ApiCalls.ResultAsync(() => api.CancelInvoiceAsync(shopId, invoiceId, new CreditReasonRequest(reason)));

    public Task<CreditResult<CreditPaymentResultDto>> RecordPaymentAsync(string shopId, string customerId, RecordCreditPaymentRequest request) =>
        ApiCalls.ResultAsync(() => api.RecordPaymentAsync(shopId, customerId, request));

    public Task<CreditResult<CreditSummaryDto>> ReversePaymentAsync(string shopId, string entryId, string? reason) =>
        ApiCalls.ResultAsync(() => api.ReversePaymentAsync(shopId, entryId, new CreditReasonRequest(reason)));

    public Task<CreditResult<CreditStatementDto>> GetStatementAsync(string shopId, string customerId, DateTime? start = null, DateTime? end = null) =>
        ApiCalls.ResultAsync(() => api.GetStatementAsync(shopId, customerId, start, end));

    public Task<CreditResult<byte[]>> DownloadStatementAsync(string shopId, string customerId, DateTime? start = null, DateTime? end = null, bool csv = false) =>
        FileAsync(() => api.DownloadStatementAsync(shopId, customerId, start, end, csv));

    /// <summary>
    /// Statements and reminders share SendCreditMessageRequest; a reminder sends only the channel,
    /// and its dates are left at their defaults.
    /// </summary>
    public Task<CreditResult<List<CreditNotificationDto>>> SendStatementAsync(string shopId, string customerId, string? channel = null, DateTime? start = null, DateTime? end = null) =>
        ApiCalls.ResultAsync(() => api.SendStatementAsync(shopId, customerId, new SendCreditMessageRequest(channel, start, end)));

    public Task<CreditResult<List<CreditNotificationDto>>> SendReminderAsync(string shopId, string customerId, string? channel = null) =>
        ApiCalls.ResultAsync(() => api.SendReminderAsync(shopId, customerId, new SendCreditMessageRequest(channel)));

    public Task<CreditResult<SaleAccountSummaryDto>> ReceiveAsync(string shopId, string customerId, ReceivePaymentRequest request) =>
        ApiCalls.ResultAsync(() => api.ReceiveAsync(shopId, customerId, request));

    public Task<CreditResult<WalletViewDto>> ReverseWalletTopUpAsync(string shopId, string entryId, string? notes) =>
        ApiCalls.ResultAsync(() => api.ReverseWalletTopUpAsync(shopId, entryId, new ReverseWalletTopUpRequest(notes)));

    public Task<CreditResult<CreditDashboardDto>> GetDashboardAsync(string shopId, DateTime since) => ApiCalls.ResultAsync(() => api.GetDashboardAsync(shopId, since));

    public Task<CreditResult<List<CreditAccountRowDto>>> GetAccountsAsync(string shopId) => ApiCalls.ResultAsync(() => api.GetAccountsAsync(shopId));

    public Task<CreditResult<CreditReportDto>> GetReportAsync(string shopId, string kind, DateTime? from, DateTime? to) =>
        ApiCalls.ResultAsync(() => api.GetReportAsync(shopId, kind, from, to));

    public Task<CreditResult<byte[]>> DownloadReportCsvAsync(string shopId, string kind, DateTime? from, DateTime? to) =>
        FileAsync(() => api.DownloadReportCsvAsync(shopId, kind, from, to));


    /// <summary>A file the server sends, or its reason for not sending one.</summary>
    private static async Task<CreditResult<byte[]>> FileAsync(Func<Task<HttpResponseMessage>> call)
    {
        // Every exception, including a refusal body that is not JSON, becomes a user message
        // instead of propagating.
        try
        {
            // The response is disposed when the method returns, after its content has been read.
            using var res = await call();
            // Any success status counts as a file, so a success with an empty body gives an empty
            // byte array rather than an error.
            if (res.IsSuccessStatusCode) return new(await res.Content.ReadAsByteArrayAsync(), null);
            // The refusal body is read as the API envelope; a null envelope or message gives the
            // fallback text.
            var refusal = await res.Content.ReadFromJsonAsync<ApiResponse<object>>(RefitDefaults.Json);
            return new(null, refusal?.Message ?? "The server sent no file.");
        }
        catch (Exception ex) { return new(null, ex.ToUserMessage()); }
    }
}
