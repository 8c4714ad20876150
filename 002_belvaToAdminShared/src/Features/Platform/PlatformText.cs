using belvaTo.Shared.Models.DTOs;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Platform;

public static class PlatformText
{
    /// <summary>The subscription plans, in ascending order — the one canonical list.</summary>
    public static readonly string[] Plans = ["Free", "Starter", "Growth", "Professional", "Enterprise"];

    /// <summary>Default entitlement for a plan, in server terms (int.MaxValue = unlimited).
    /// Unknown plans fall back to the free allowance.</summary>
    public static PlanLimits Defaults(string plan) =>
        plan switch
        {
            "Starter" => new(1000, 5, 500, 299m),
            "Growth" => new(5000, 10, 2000, 599m),
            "Professional" => new(10000, 20, 5000, 999m),
            "Enterprise" => new(int.MaxValue, 100, int.MaxValue, 2499m),
            _ => new(1000, 5, 500, 0m),
        };

    /// <summary>
    /// Transactions and Products use int.MaxValue for unlimited, which Limit renders as "∞".
    /// </summary>
    public sealed record PlanLimits(int Transactions, int Users, int Products, decimal MonthlyFee);

    /// <summary>The human spelling of a shop's term.</summary>
    public static string Term(PlatformShopRowDto s)
    {
        // With no end date there is no countdown, and TermColor falls back to the default colour
        // only when DaysLeft is also null.
        if (s.EndsAt is not { } end) return s.IsFree ? "Free · no end date" : "No end date";
        // A missing DaysLeft with an end date set counts as 0 and reads as "ends today".
        var d = s.DaysLeft ?? 0;
        var kind = s.IsFree ? "Trial" : "Paid";
        // -d flips an overdue count to a positive number: DaysLeft -3 reads "Paid ended 3 days
        // ago". Only exactly one day (ago or left) drops the plural 's'.
        return d < 0 ? $"{kind} ended {-d} day{(d == -1 ? "" : "s")} ago"
            : d == 0 ? $"{kind} ends today"
            : d <= 14 ? $"{kind} · {d} day{(d == 1 ? "" : "s")} left"
            : $"{kind} until {end.ToLocalTime():dd MMM yyyy}";
    }

    /// <summary>
    /// The warning window (7 days) is narrower than the countdown wording in Term (14 days), so
    /// days 8–14 show a count in the default colour.
    /// </summary>
    public static Color TermColor(PlatformShopRowDto s) =>
        s.DaysLeft is not { } d ? Color.Default
        : d < 0 ? Color.Error
        : d <= 7 ? Color.Warning
        : Color.Default;

    /// <summary>The shop's standing as a chip — its account status first (Suspended and
    /// Cancelled override the clock), then an expired term, else nothing extra.</summary>
    public static (string, Color)? StatusChip(PlatformShopRowDto s) =>
        s.Status switch
        {
            "Suspended" => ("Suspended", Color.Error),
            "Cancelled" => ("Cancelled", Color.Dark),
            _ when s.DaysLeft is < 0 => ("Expired", Color.Error),
            _ => null,
        };

    /// <summary>A usage cap as the admin reads it — unlimited is a word, not a number.</summary>
    public static string Limit(int n) => n < int.MaxValue ? n.ToString("N0") : "∞";

    /// <summary>When something last happened — said in words; never a raw timestamp.</summary>
    public static string Ago(DateTime? when)
    {
        if (when is not { } at) return "Never";
        // Both sides are compared in UTC, so a local-kind timestamp is converted first. A future
        // time gives a negative span and reads "Just now".
        var span = DateTime.UtcNow - at.ToUniversalTime();
        return span.TotalMinutes < 2 ? "Just now"
            : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes} min ago"
            : span.TotalHours < 24 ? $"{(int)span.TotalHours} h ago"
            : span.TotalDays < 2 ? "Yesterday"
            : span.TotalDays < 60 ? $"{(int)span.TotalDays} days ago"
            : at.ToLocalTime().ToString("dd MMM yyyy");
    }

    /// <summary>A count with its noun — "1 sale", "3 conflicts". Pluralised with 's', or
    /// with <paramref name="many"/> when the noun is irregular ("person" → "people").</summary>
    public static string Count(long n, string one, string? many = null) =>
        $"{n:N0} {(n == 1 ? one : many ?? one + "s")}";

    /// <summary>Ago() for running prose — the worded answers ("Just now", "Yesterday",
    /// "Never") are lowercased, because the clause is not the start of a sentence.</summary>
    public static string AgoInline(DateTime? when)
    {
        var s = Ago(when);
        // Only these three fixed phrases are lowercased, so "5 min ago" or a date passes through
        // unchanged. Any change to a phrase in Ago must be matched here or it stays capitalised.
        return s is "Just now" or "Yesterday" or "Never" ? s.ToLowerInvariant() : s;
    }

    /// <summary>Money, writ as the shop writes it: code, space, whole amount.</summary>
    public static string Money(string currency, decimal amount) =>
        $"{(string.IsNullOrWhiteSpace(currency) ? "" : currency + " ")}{amount:N0}";
}
