/*
 * Edits a host-supplied CreditSettingsDto in place: the default payment terms, the reminder days
 * relative to the due date, and a message template for each credit event. Terms are presented as a
 * preset-or-custom choice, so TermsChoice and SetTerms must agree on the same preset set.
 * Templates are read through Template, which falls back to built-in defaults. SetTemplate writes a
 * fresh template merged from that read value.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;

namespace belvaTo.Admin.Shared.Features.Credit.Components;

/// <summary>Credit-on-account settings editor. The host binds the shared <see cref="CreditSettingsDto"/> in; this card
/// only presents and mutates that object (templates, schedule days etc.) in place.</summary>
public partial class CreditSettingsCard : ComponentBase
{
    [Parameter, EditorRequired] public CreditSettingsDto S { get; set; } = new();
    [Parameter] public bool CanEdit { get; set; }

    /// <summary>
    /// Negative values are days before the due date, 0 is the due date and positive values are days
    /// overdue, the same sign rule DayLabel uses.
    /// </summary>
    private static readonly (int Value, string Label)[] DayOptions =
    {
        (-7, "7 days before"), (-3, "3 days before"), (-1, "1 day before"),
        (0, "On the due date"), (1, "1 day overdue"), (7, "7 days overdue"), (14, "14 days overdue"), (30, "30 days overdue"),
    };

    private int _customDay = 14;

    private static readonly (string Key, string Label)[] TemplateKeys =
    {
        ("upcoming", "Payment due soon"), ("due_today", "Due today"), ("overdue", "Overdue"),
        ("payment_received", "Payment received"), ("limit_reached", "Credit limit reached"), ("suspended", "Account suspended"), ("statement", "Statement"),
    };

    /// <summary>
    /// Holds the same keys as TemplateKeys; Template indexes this dictionary directly, so a key
    /// missing here throws KeyNotFoundException when it has no usable stored template.
    /// </summary>
    private static readonly Dictionary<string, (string Subject, string Body)> Defaults = new()
    {
        ["upcoming"] = ("Payment due {due_date} — {business_name}", "Hello {customer_name}, this is a reminder from {business_name} that your outstanding balance of {amount} is due on {due_date}. Please contact us if you have already made payment. Thank you."),
        ["due_today"] = ("Payment due today — {business_name}", "Hello {customer_name}, your {business_name} account balance of {amount} is due today. Please contact us if you have already made payment. Thank you."),
        ["overdue"] = ("Overdue account — {business_name}", "Hello {customer_name}, your {business_name} account has an outstanding balance of {amount} which is now overdue. Please make payment at your earliest convenience. Thank you."),
        ["payment_received"] = ("Payment received — {business_name}", "Hello {customer_name}, we have received your payment of {amount}. Your remaining balance is {balance}. Thank you."),
        ["limit_reached"] = ("Credit limit reached — {business_name}", "Hello {customer_name}, your {business_name} account has reached its credit limit of {credit_limit}. Your balance is {balance}. Please make a payment to keep buying on account."),
        ["suspended"] = ("Account on hold — {business_name}", "Hello {customer_name}, credit on your {business_name} account has been put on hold. Your balance is {balance}. Please contact us."),
        ["statement"] = ("Your statement — {business_name}", "Hello {customer_name}, please find your {business_name} account statement attached. Your balance is {balance}. Thank you."),
    };

    /// <summary>Terms shown as a choice: due immediately / 7 / 14 / 30 / custom. Sentinel -1 = "Custom…", and it stands in for any
    /// other stored value so an odd number just shows the custom box.</summary>
    private int TermsChoice => S.DefaultTermsDays is 0 or 7 or 14 or 30 ? S.DefaultTermsDays : -1;

    /// <summary>
    /// Picking Custom (-1) while a preset is stored writes 45, so TermsChoice then returns -1 and
    /// the custom box appears; if a non-preset value is already stored it is kept, e.g. 60 stays
    /// 60.
    /// </summary>
    private void SetTerms(int v) => S.DefaultTermsDays = v == -1 ? (S.DefaultTermsDays is 0 or 7 or 14 or 30 ? 45 : S.DefaultTermsDays) : v;

    /// <summary>
    /// Builds labels for arbitrary days, e.g. -5 gives "5 days before" and 3 gives "3 days
    /// overdue".
    /// </summary>
    private static string DayLabel(int d) => d < 0 ? $"{-d} days before" : d == 0 ? "On the due date" : $"{d} days overdue";

    private void ToggleDay(int d)
    {
        // Membership flips: a present day is removed, an absent one added.
        if (S.Reminders.ScheduleDays.Contains(d)) S.Reminders.ScheduleDays.Remove(d); else S.Reminders.ScheduleDays.Add(d);
        // Keeps the list ascending, so before-due days come first whatever order they were toggled
        // in.
        S.Reminders.ScheduleDays.Sort();
    }

    /// <summary>
    /// A stored template counts only if its body has text; otherwise a new default is returned with
    /// no WhatsApp template name.
    /// </summary>
    private CreditMessageTemplateDto Template(string key)
        => S.Templates.TryGetValue(key, out var t) && !string.IsNullOrWhiteSpace(t.Body)
            ? t
            : new CreditMessageTemplateDto { Subject = Defaults[key].Subject, Body = Defaults[key].Body };

    /// <summary>
    /// A null argument keeps the current value; for wa, a blank string clears the name and other
    /// text is trimmed.
    /// </summary>
    private void SetTemplate(string key, string? body = null, string? subject = null, string? wa = null)
    {
        // Because this may be a default, editing only the subject of an unset template also stores
        // the default body.
        var current = Template(key);
        S.Templates[key] = new CreditMessageTemplateDto
        {
            Body = body ?? current.Body,
            Subject = subject ?? current.Subject,
            WhatsAppTemplateName = wa is null ? current.WhatsAppTemplateName : string.IsNullOrWhiteSpace(wa) ? null : wa.Trim(),
        };
    }
}
