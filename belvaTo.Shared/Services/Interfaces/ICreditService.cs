using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Interfaces;

/// <summary>Customer credit accounts and wallets.</summary>
public interface ICreditService
{
    Task<CreditResult<CreditSummaryDto>> GetSummaryAsync(string shopId, string customerId);
    Task<CreditResult<WalletViewDto>> GetWalletAsync(string shopId, string customerId);
    /// <summary>Opens credit for the customer at the till; a cashier sends a manager's PIN.</summary>
    Task<CreditResult<CreditSummaryDto>> GiveCreditAtTillAsync(string shopId, string customerId, string? managerPin);
    /// <summary>What the signed-in user may do with credit at the shop (see CreditUi's permission names).</summary>
    Task<CreditResult<List<string>>> GetPermissionsAsync(string shopId);
    Task<CreditResult<CreditAccountDetailDto>> GetAccountAsync(string shopId, string customerId);
    Task<CreditResult<CreditSummaryDto>> UpdateAccountAsync(string shopId, string customerId, UpdateCreditAccountRequest request);
    Task<CreditResult<CreditSummaryDto>> SetStatusAsync(string shopId, string customerId, string status, string? reason);
    /// <summary>A positive amount adds to what is owed, a negative one takes off.</summary>
    Task<CreditResult<CreditSummaryDto>> AdjustAsync(string shopId, string customerId, decimal amount, string reason);
    Task<CreditResult<CreditSummaryDto>> CancelInvoiceAsync(string shopId, string invoiceId, string? reason);
    Task<CreditResult<CreditPaymentResultDto>> RecordPaymentAsync(string shopId, string customerId, RecordCreditPaymentRequest request);
    Task<CreditResult<CreditSummaryDto>> ReversePaymentAsync(string shopId, string entryId, string? reason);
    /// <summary>The statement from <paramref name="start"/> up to (not including) <paramref name="end"/>; null bounds are open.</summary>
    Task<CreditResult<CreditStatementDto>> GetStatementAsync(string shopId, string customerId, DateTime? start = null, DateTime? end = null);
    Task<CreditResult<byte[]>> DownloadStatementAsync(string shopId, string customerId, DateTime? start = null, DateTime? end = null, bool csv = false);
    /// <summary>Sends the statement; a null channel is the customer's usual one. The messages made, one per channel.</summary>
    Task<CreditResult<List<CreditNotificationDto>>> SendStatementAsync(string shopId, string customerId, string? channel = null, DateTime? start = null, DateTime? end = null);
    Task<CreditResult<List<CreditNotificationDto>>> SendReminderAsync(string shopId, string customerId, string? channel = null);
    Task<CreditResult<SaleAccountSummaryDto>> ReceiveAsync(string shopId, string customerId, ReceivePaymentRequest request);
    Task<CreditResult<WalletViewDto>> ReverseWalletTopUpAsync(string shopId, string entryId, string? notes);
    Task<CreditResult<CreditDashboardDto>> GetDashboardAsync(string shopId, DateTime since);
    Task<CreditResult<List<CreditAccountRowDto>>> GetAccountsAsync(string shopId);
    Task<CreditResult<CreditReportDto>> GetReportAsync(string shopId, string kind, DateTime? from, DateTime? to);
    Task<CreditResult<byte[]>> DownloadReportCsvAsync(string shopId, string kind, DateTime? from, DateTime? to);
}
