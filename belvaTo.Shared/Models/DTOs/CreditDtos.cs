namespace belvaTo.Shared.Models.DTOs;

/// <summary>A customer's credit position at a shop.</summary>
public class CreditSummaryDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    /// <summary>"None" (never given credit), "Active", "Suspended" or "Blocked".</summary>
    public string Status { get; set; } = "None";
    public bool ShopCreditEnabled { get; set; }
    public bool CanBuyOnCredit { get; set; }
    public string? CannotBuyReason { get; set; }
    public decimal Outstanding { get; set; }
    public decimal Available { get; set; }
    public decimal OverdueAmount { get; set; }
    public DateTime? NextDueDate { get; set; }
    /// <summary>"Block", "Allow" or "RequireApproval": what a sale that goes over the limit does.</summary>
    public string OverLimitPolicy { get; set; } = "Block";
    /// <summary>The share of the limit, in percent, from which the account is near its limit.</summary>
    public int WarningThresholdPercent { get; set; } = 80;
    public string TermsText { get; set; } = "";
    public string? Warning { get; set; }
    /// <summary>The customer has been given credit at some time (any status but "None").</summary>
    public bool HasAccount { get; set; }
    /// <summary>Buying on account is switched on for this customer.</summary>
    public bool CreditEnabled { get; set; }
    /// <summary>"Ok", "Approaching", "AtLimit" or "OverLimit".</summary>
    public string LimitLevel { get; set; } = "Ok";
    public bool UsesDefaultLimit { get; set; }
    public bool UsesDefaultTerms { get; set; }
    public int TermsDays { get; set; }
    public bool UsesDefaultGrace { get; set; }
    public int GraceDays { get; set; }
    /// <summary>Money paid beyond what is owed, kept on the account.</summary>
    public decimal CreditBalance { get; set; }
    public string? OldestUnpaidInvoice { get; set; }
    public DateTime? OldestUnpaidDate { get; set; }
    public decimal NextDueAmount { get; set; }
    public string? StatusReason { get; set; }
    /// <summary>What is owed per <c>CreditUi.AgeingBuckets</c>, youngest first.</summary>
    public decimal[] Ageing { get; set; } = [];
    public bool RemindersEnabled { get; set; }
    /// <summary>The channel account messages go by: "Email", "WhatsApp" or "Both".</summary>
    public string Channel { get; set; } = "";
    public bool UsesDefaultChannel { get; set; }
    public bool WhatsAppOptIn { get; set; }
    public string? WhatsAppNumber { get; set; }
    public string? Email { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A credit call's answer: the data, or why there is none.</summary>
public record CreditResult<T>(T? Data, string? Error)
{
    public bool Ok => Error is null;
}

/// <summary>A customer's stored value at the shop, with what happened to it.</summary>
public class WalletViewDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Balance { get; set; }
    /// <summary>The shop keeps wallets.</summary>
    public bool Enabled { get; set; }
    /// <summary>Newest first.</summary>
    public List<WalletEntryDto> Entries { get; set; } = [];
}

/// <summary>One movement of a customer's wallet.</summary>
public class WalletEntryDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    /// <summary>"TopUp", "Spend", "Refund", "Reversal" or "Undo".</summary>
    public string Type { get; set; } = "";
    public string? Method { get; set; }
    public decimal Amount { get; set; }
    public decimal BalanceAfter { get; set; }
    public DateTime PostedAt { get; set; }
    public string? TransactionNumber { get; set; }
    public string? Notes { get; set; }
    /// <summary>The reversal that undid this top-up, if one did.</summary>
    public string? ReversedByEntryId { get; set; }
}

public record GiveCreditRequest(string? ManagerPin);

/// <summary>A customer's account with the invoices behind its balance and the messages sent about it.</summary>
public class CreditAccountDetailDto
{
    public CreditSummaryDto Summary { get; set; } = new();
    public List<CreditInvoiceDto> Invoices { get; set; } = [];
    public List<CreditNotificationDto> Notifications { get; set; } = [];
    public List<CreditApprovalDto> Approvals { get; set; } = [];
}

/// <summary>A sale on account, owed by its due date.</summary>
public class CreditInvoiceDto
{
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public string? TransactionNumber { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime DueDate { get; set; }
    public decimal Amount { get; set; }
    public decimal AmountPaid { get; set; }
    public decimal AmountCredited { get; set; }
    public decimal Outstanding { get; set; }
    /// <summary>"Open", "Paid" or "Cancelled".</summary>
    public string State { get; set; } = "Open";
    /// <summary>"Current", "DueSoon", "DueToday", "Overdue", "PartiallyPaid", "Paid" or "Cancelled".</summary>
    public string Status { get; set; } = "";
    public int DaysPastDue { get; set; }
}

/// <summary>One line of an account's statement.</summary>
public class CreditEntryDto
{
    public string Id { get; set; } = "";
    public DateTime PostedAt { get; set; }
    public string Reference { get; set; } = "";
    /// <summary>"CreditSale", "Payment", "PaymentReversal", "Adjustment", "InvoiceCancellation"…</summary>
    public string Type { get; set; } = "";
    public string? PaymentMethod { get; set; }
    public decimal Debit { get; set; }
    public decimal Credit { get; set; }
    /// <summary>The account's balance after this line.</summary>
    public decimal Balance { get; set; }
    public bool Reversed { get; set; }
}

public class CreditStatementDto
{
    public decimal OpeningBalance { get; set; }
    public decimal TotalDebits { get; set; }
    public decimal TotalCredits { get; set; }
    public decimal ClosingBalance { get; set; }
    public List<CreditEntryDto> Rows { get; set; } = [];
}

/// <summary>A statement, reminder or receipt sent to the customer, and how it went.</summary>
public class CreditNotificationDto
{
    public DateTime CreatedAt { get; set; }
    /// <summary>"upcoming", "due_today", "overdue", "payment_received", "limit_reached", "suspended" or "statement".</summary>
    public string Type { get; set; } = "";
    /// <summary>"whatsapp" or "email".</summary>
    public string Channel { get; set; } = "";
    public string? Recipient { get; set; }
    public string Message { get; set; } = "";
    /// <summary>"Sent", "Delivered", "Failed" or "Skipped".</summary>
    public string Status { get; set; } = "";
    public string? Error { get; set; }
    public bool Manual { get; set; }
    public string? TriggeredBy { get; set; }
}

/// <summary>A sale a manager let go over the customer's limit.</summary>
public class CreditApprovalDto
{
    public DateTime ApprovedAt { get; set; }
    public string ApprovedByName { get; set; } = "";
    public string RequestedByName { get; set; } = "";
    public decimal SaleAmount { get; set; }
    public decimal AmountOverLimit { get; set; }
    public decimal CreditLimit { get; set; }
    public string? Reason { get; set; }
}

/// <summary>A customer's account settings; a null value leaves it as it is, the Clear flags go back to the shop default.</summary>
public class UpdateCreditAccountRequest
{
    public bool? CreditEnabled { get; init; }
    public decimal? CreditLimit { get; init; }
    public bool ClearCreditLimit { get; init; }
    public int? TermsDays { get; init; }
    public bool ClearTerms { get; init; }
    public int? GraceDays { get; init; }
    public bool ClearGrace { get; init; }
    public bool? RemindersEnabled { get; init; }
    /// <summary>"" for the shop default.</summary>
    public string? PreferredChannel { get; init; }
    public string? WhatsAppNumber { get; init; }
    public string? Email { get; init; }
    public bool? WhatsAppOptIn { get; init; }
    public string? Notes { get; init; }
    public string? Reason { get; init; }
}

public record SetCreditStatusRequest(string Status, string? Reason);

/// <summary>A positive amount adds to what the customer owes, a negative one takes off.</summary>
public record AdjustCreditRequest(decimal Amount, string Reason);

public record CreditReasonRequest(string? Reason);

public record SendCreditMessageRequest(string? Channel, DateTime? Start = null, DateTime? End = null);

/// <summary>
/// Money taken against the account: on the invoices named, else oldest first. The operation id makes a retry
/// harmless; a day in <paramref name="PaidAtLocal"/> dates the payment then (captured late).
/// </summary>
public record RecordCreditPaymentRequest(decimal Amount, string Method, string? Reference, List<string>? InvoiceIds,
    string? DrawerId, string OperationId, DateOnly? PaidAtLocal = null);

public class CreditPaymentResultDto
{
    public string Reference { get; set; } = "";
    public decimal BalanceAfter { get; set; }
}

/// <summary>Money received from the customer: on the invoices in <paramref name="Allocations"/>, the rest into the wallet.</summary>
public record ReceivePaymentRequest(decimal Amount, string Method, string? Reference, string? AccountNote, decimal TotalBefore,
    decimal TotalAfter, List<string>? Allocations, DateTime? NextFollowUpAt, string OperationId);

public record ReverseWalletTopUpRequest(string? Notes);

/// <summary>The shop's credit at a glance: what is owed and how late, what came in and who needs attention.</summary>
public class CreditDashboardDto
{
    public int AccountsWithBalance { get; set; }
    public decimal TotalOutstanding { get; set; }
    public decimal TotalOverdue { get; set; }
    public decimal DueToday { get; set; }
    public decimal DueThisWeek { get; set; }
    public decimal PaymentsInPeriod { get; set; }
    public decimal CreditSalesInPeriod { get; set; }
    public decimal[] Ageing { get; set; } = [];
    public decimal Overdue7Plus { get; set; }
    public decimal Overdue30Plus { get; set; }
    public decimal Overdue60Plus { get; set; }
    public decimal Overdue90Plus { get; set; }
    public int CustomersOverLimit { get; set; }
    public int CustomersApproachingLimit { get; set; }
    public int CustomersSuspended { get; set; }
    public List<CreditEntryRowDto> RecentPayments { get; set; } = [];
    public List<CreditEntryRowDto> RecentCreditSales { get; set; } = [];
}

public class CreditEntryRowDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public decimal Amount { get; set; }
    public bool Reversed { get; set; }
}

/// <summary>One credit account in the shop's list.</summary>
public class CreditAccountRowDto
{
    public string CustomerId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? Phone { get; set; }
    public decimal Balance { get; set; }
    public decimal CreditLimit { get; set; }
    public decimal Available { get; set; }
    public decimal Overdue { get; set; }
    public int MaxDaysOverdue { get; set; }
    public DateTime? NextDueDate { get; set; }
    public string LimitLevel { get; set; } = "Ok";
    public string Status { get; set; } = "";
    public bool CreditEnabled { get; set; }
    public decimal[] Ageing { get; set; } = [];
}

/// <summary>A report as plain strings: numbers with two decimals, dates as yyyy-MM-dd.</summary>
public class CreditReportDto
{
    public string Title { get; set; } = "";
    public List<string> Columns { get; set; } = [];
    public List<List<string>> Rows { get; set; } = [];
}

/// <summary>The shop's credit rules: defaults for every account, reminders and their wording.</summary>
public class CreditSettingsDto
{
    public bool Enabled { get; set; }
    public decimal DefaultCreditLimit { get; set; }
    public int DefaultTermsDays { get; set; } = 30;
    public int DefaultGraceDays { get; set; }
    public string OverLimitPolicy { get; set; } = "Block";
    public int WarningThresholdPercent { get; set; } = 80;
    public string? PaymentDetails { get; set; }
    public bool WalletEnabled { get; set; }
    public CreditReminderSettingsDto Reminders { get; set; } = new();
    /// <summary>Message wording by type ("upcoming", "overdue", "statement"…).</summary>
    public Dictionary<string, CreditMessageTemplateDto> Templates { get; set; } = [];
}

public class CreditReminderSettingsDto
{
    public bool Enabled { get; set; }
    public string Channel { get; set; } = "Email";
    /// <summary>Days from the due date: negative before it, positive overdue.</summary>
    public List<int> ScheduleDays { get; set; } = [];
    public int RepeatEveryDays { get; set; }
    public int SendHour { get; set; } = 9;
    public bool SendPaymentReceipts { get; set; }
}

public class CreditMessageTemplateDto
{
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string? WhatsAppTemplateName { get; set; }
}
