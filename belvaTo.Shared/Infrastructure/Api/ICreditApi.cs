/*
 * Refit client for a shop's customer credit: balances, accounts, invoices, payments, wallet
 * top-ups, statements, reminders and reports. Most writes answer the customer's updated
 * CreditSummaryDto, so a caller can refresh its view from the reply without another read. Payments
 * and wallet top-ups are undone by entry id rather than customer id, and invoices are cancelled by
 * invoice id. The two file calls return the raw HttpResponseMessage rather than the ApiResponse
 * envelope, so the caller checks the status, reads the body and disposes the response.
 */
using belvaTo.Shared.Models.DTOs;
using Refit;

namespace belvaTo.Shared.Infrastructure.Api;

public interface ICreditApi
{
    /// <summary>Every credit customer's balance at a shop.</summary>
    [Get("/api/credit/{shopId}/summaries")]
    Task<ApiResponse<List<CreditSummaryDto>>> GetSummariesAsync(string shopId);

    /// <summary>
    /// One customer's balance, the single-row form of the summaries list.
    /// </summary>
    [Get("/api/credit/{shopId}/customers/{customerId}")]
    Task<ApiResponse<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId);

    /// <summary>
    /// The customer's wallet, the same view that ReverseWalletTopUpAsync answers after undoing a
    /// top-up.
    /// </summary>
    [Get("/api/credit/{shopId}/customers/{customerId}/wallet")]
    Task<ApiResponse<WalletViewDto>> GetWalletAsync(string shopId, string customerId);

    [Post("/api/credit/{shopId}/customers/{customerId}/give")]
    Task<ApiResponse<CreditSummaryDto>> GiveCreditAsync(string shopId, string customerId, [Body] GiveCreditRequest request);

    /// <summary>What the signed-in user may do with credit at the shop ("credit.payment.record"…).</summary>
    [Get("/api/credit/{shopId}/permissions")]
    Task<ApiResponse<List<string>>> GetPermissionsAsync(string shopId);

    [Get("/api/credit/{shopId}/customers/{customerId}/account")]
    Task<ApiResponse<CreditAccountDetailDto>> GetAccountAsync(string shopId, string customerId);

    [Put("/api/credit/{shopId}/customers/{customerId}/account")]
    Task<ApiResponse<CreditSummaryDto>> UpdateAccountAsync(string shopId, string customerId, [Body] UpdateCreditAccountRequest request);

    /// <summary>
    /// The new status travels in the body, and the reply is the refreshed summary.
    /// </summary>
    [Post("/api/credit/{shopId}/customers/{customerId}/status")]
    Task<ApiResponse<CreditSummaryDto>> SetStatusAsync(string shopId, string customerId, [Body] SetCreditStatusRequest request);

    [Post("/api/credit/{shopId}/customers/{customerId}/adjust")]
    Task<ApiResponse<CreditSummaryDto>> AdjustAsync(string shopId, string customerId, [Body] AdjustCreditRequest request);

    /// <summary>
    /// Cancelling an invoice and reversing a payment both take a CreditReasonRequest body,
    /// addressed by invoice id and by payment entry id.
    /// </summary>
    [Post("/api/credit/{shopId}/invoices/{invoiceId}/cancel")]
    Task<ApiResponse<CreditSummaryDto>> CancelInvoiceAsync(string shopId, string invoiceId, [Body] CreditReasonRequest request);

    /// <summary>
    /// Unlike the other writes, recording a payment answers a CreditPaymentResultDto rather than
    /// the summary.
    /// </summary>
    [Post("/api/credit/{shopId}/customers/{customerId}/payments")]
    Task<ApiResponse<CreditPaymentResultDto>> RecordPaymentAsync(string shopId, string customerId, [Body] RecordCreditPaymentRequest request);

    [Post("/api/credit/{shopId}/payments/{entryId}/reverse")]
    Task<ApiResponse<CreditSummaryDto>> ReversePaymentAsync(string shopId, string entryId, [Body] CreditReasonRequest request);

    /// <summary>The account's lines between two times (open-ended where null), with the running balance.</summary>
    [Get("/api/credit/{shopId}/customers/{customerId}/statement")]
    Task<ApiResponse<CreditStatementDto>> GetStatementAsync(string shopId, string customerId, DateTime? start, DateTime? end);

    /// <summary>The statement as a PDF, or as CSV.</summary>
    [Get("/api/credit/{shopId}/customers/{customerId}/statement/file")]
    Task<HttpResponseMessage> DownloadStatementAsync(string shopId, string customerId, DateTime? start, DateTime? end, bool csv);

    /// <summary>
    /// Statements and reminders share SendCreditMessageRequest, and both answer a list of
    /// CreditNotificationDto.
    /// </summary>
    [Post("/api/credit/{shopId}/customers/{customerId}/statement/send")]
    Task<ApiResponse<List<CreditNotificationDto>>> SendStatementAsync(string shopId, string customerId, [Body] SendCreditMessageRequest request);

    [Post("/api/credit/{shopId}/customers/{customerId}/reminder")]
    Task<ApiResponse<List<CreditNotificationDto>>> SendReminderAsync(string shopId, string customerId, [Body] SendCreditMessageRequest request);

    /// <summary>Money received from the customer, into the wallet unless it names invoices.</summary>
    [Post("/api/credit/{shopId}/customers/{customerId}/receive")]
    Task<ApiResponse<SaleAccountSummaryDto>> ReceiveAsync(string shopId, string customerId, [Body] ReceivePaymentRequest request);

    [Post("/api/credit/{shopId}/wallet/{entryId}/reverse")]
    Task<ApiResponse<WalletViewDto>> ReverseWalletTopUpAsync(string shopId, string entryId, [Body] ReverseWalletTopUpRequest request);

    /// <summary>The shop's credit figures; payments and sales counted from <paramref name="since"/>.</summary>
    [Get("/api/credit/{shopId}/dashboard")]
    Task<ApiResponse<CreditDashboardDto>> GetDashboardAsync(string shopId, DateTime since);

    [Get("/api/credit/{shopId}/accounts")]
    Task<ApiResponse<List<CreditAccountRowDto>>> GetAccountsAsync(string shopId);

    /// <summary>
    /// kind is a path segment naming the report, while from and to go on the query and are left off
    /// when null.
    /// </summary>
    [Get("/api/credit/{shopId}/reports/{kind}")]
    Task<ApiResponse<CreditReportDto>> GetReportAsync(string shopId, string kind, DateTime? from, DateTime? to);

    /// <summary>
    /// The CSV form of GetReportAsync, for the same kind and range.
    /// </summary>
    [Get("/api/credit/{shopId}/reports/{kind}/csv")]
    Task<HttpResponseMessage> DownloadReportCsvAsync(string shopId, string kind, DateTime? from, DateTime? to);
}
