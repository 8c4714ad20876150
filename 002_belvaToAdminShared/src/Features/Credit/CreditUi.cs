/*
 * Turns credit data objects and raw status or type strings into MudBlazor colours and short
 * English labels, and holds the credit permission keys and ageing bucket labels. Every member is
 * static and stateless, so callers can use any of them in any order. Each mapping tests its cases
 * in a fixed order, so the first matching condition decides the result. Any string these mappings
 * do not recognise either falls back to a neutral colour or is shown unchanged.
 */
using belvaTo.Shared.Models.DTOs;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit;

/// <summary>
/// Shared look of the credit surfaces: the state colours, the permission strings and the
/// ageing buckets. One place, so the credit page, the customer view and the POS cannot drift.
/// </summary>
public static class CreditUi
{
    // ---- Permissions ----
    public const string ViewPermission = "credit.view";
    /// <summary>
    /// Each permission is a plain dotted string in the same credit namespace as ViewPermission.
    /// </summary>
    public const string RecordPayment = "credit.payment.record";
    public const string ReversePayment = "credit.payment.reverse";
    public const string EditLimit = "credit.limit.edit";
    public const string ChangeStatus = "credit.status";
    public const string Adjust = "credit.adjust";
    public const string CancelInvoice = "credit.invoice.cancel";
    public const string SendStatement = "credit.statement.send";
    public const string SendReminder = "credit.reminder.send";
    public const string Dashboard = "credit.dashboard";
    public const string Audit = "credit.audit";
    public const string ConfigureSettings = "credit.settings";

    /// <summary>
    /// Neutral when there is no usable account, red when it is overdue or over the limit,
    /// orange as it approaches the limit, green only when there is genuinely room.
    /// </summary>
    public static Color Colour(CreditSummaryDto s) =>
        !s.HasAccount || s.Status is "Suspended" or "Blocked" || !s.CreditEnabled ? Color.Default :
        s.OverdueAmount > 0 || s.LimitLevel == "OverLimit" ? Color.Error :
        s.LimitLevel is "Approaching" or "AtLimit" ? Color.Warning : Color.Success;

    /// <summary>
    /// Follows the same order as Colour, but has its own label for a missing account. Blocked is
    /// checked before Suspended, and an overdue amount outranks any limit level. For example,
    /// OverdueAmount 50 with LimitLevel "OverLimit" reads "Overdue", not "Over limit".
    /// </summary>
    public static string StatusText(CreditSummaryDto s) =>
        !s.HasAccount ? "No credit account" :
        s.Status == "Blocked" ? "Blocked" :
        s.Status == "Suspended" ? "Suspended" :
        !s.CreditEnabled ? "Credit off" :
        s.OverdueAmount > 0 ? "Overdue" :
        s.LimitLevel == "OverLimit" ? "Over limit" :
        s.LimitLevel == "AtLimit" ? "At limit" :
        s.LimitLevel == "Approaching" ? "Near limit" : "Within credit";

    /// <summary>
    /// The row version of Colour. It has no HasAccount check and reads Overdue instead of
    /// OverdueAmount.
    /// </summary>
    public static Color RowColour(CreditAccountRowDto r) =>
        r.Status is "Suspended" or "Blocked" || !r.CreditEnabled ? Color.Default :
        r.Overdue > 0 || r.LimitLevel == "OverLimit" ? Color.Error :
        r.LimitLevel is "Approaching" or "AtLimit" ? Color.Warning : Color.Success;

    /// <summary>
    /// Suspended or Blocked rows show the raw status. An overdue row shows MaxDaysOverdue, so 12
    /// gives "12 days overdue". A balance of zero or less reads "Settled".
    /// </summary>
    public static string RowStatus(CreditAccountRowDto r) =>
        r.Status is "Suspended" or "Blocked" ? r.Status :
        !r.CreditEnabled ? "Credit off" :
        r.Overdue > 0 ? $"{r.MaxDaysOverdue} days overdue" :
        r.LimitLevel == "OverLimit" ? "Over limit" :
        r.LimitLevel is "Approaching" or "AtLimit" ? "Near limit" :
        r.Balance > 0 ? "Current" : "Settled";

    /// <summary>
    /// Any status not listed, such as "PartiallyPaid", gets Info.
    /// </summary>
    public static Color InvoiceColour(string status) => status switch
    {
        "Paid" => Color.Success,
        "Overdue" => Color.Error,
        "DueToday" or "DueSoon" => Color.Warning,
        "Cancelled" => Color.Default,
        _ => Color.Info
    };

    /// <summary>
    /// A "DueToday" invoice with DaysPastDue 2 reads "In grace period". Statuses not listed are
    /// shown as they are.
    /// </summary>
    public static string InvoiceText(CreditInvoiceDto i) => i.Status switch
    {
        "PartiallyPaid" => "Partly paid",
        "DueSoon" => "Due soon",
        "DueToday" => i.DaysPastDue <= 0 ? "Due today" : "In grace period",
        "Overdue" => $"Overdue {i.DaysPastDue} d",
        _ => i.Status
    };

    /// <summary>
    /// Entry types not listed, and any that are already readable, are returned unchanged.
    /// </summary>
    public static string EntryText(string type) => type switch
    {
        "CreditSale" => "Credit sale",
        "PaymentReversal" => "Payment reversed",
        "CreditNote" => "Credit note",
        "InvoiceCancellation" => "Invoice cancelled",
        "OpeningBalance" => "Opening balance",
        _ => type
    };

    public static string NotificationText(string type) => type switch
    {
        "upcoming" => "Payment due soon",
        "due_today" => "Due today",
        "overdue" => "Overdue",
        "payment_received" => "Payment received",
        "limit_reached" => "Limit reached",
        "suspended" => "Account on hold",
        "statement" => "Statement",
        _ => type
    };

    /// <summary>
    /// Any other delivery status, for example one still pending, shows as Info.
    /// </summary>
    public static Color NotificationColour(string status) => status switch
    {
        "Sent" or "Delivered" => Color.Success,
        "Failed" => Color.Error,
        "Skipped" => Color.Default,
        _ => Color.Info
    };

    /// <summary>
    /// 0 gives "Due immediately" and 30 gives "30 days". Other values are put into the text with no
    /// range check.
    /// </summary>
    public static string Terms(int days) => days == 0 ? "Due immediately" : $"{days} days";

    /// <summary>
    /// Six labels, ordered from youngest to oldest debt.
    /// </summary>
    public static readonly string[] AgeingBuckets =
        ["Current", "1–7 days", "8–30 days", "31–60 days", "61–90 days", "90+ days"];
}
