/*
 * Decides which navigation routes to show. On Android, iOS or Mac Catalyst while offline, routes
 * matching the cloud-only prefixes are hidden, and dining appears only when the session enables
 * it.
 */
using System;
using System.Linq;
using belvaTo.Shared.Infrastructure.State;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>
/// What the on-device shell honestly serves while offline. Views that need the
/// network are hidden rather than shown broken.
/// </summary>
public static class NavRules
{
    public static bool OnDevice => OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst();

    // Routes that are genuinely network-only: analytics engines, cross-branch
    // views, remote sync queues, reporting with no offline source.
    static readonly string[] CloudOnly =
    {
        "/admin/live-tills", "/admin/approvals", "/analytics", "/admin/ai",
        "/admin/analytics", "/cashflow", "/accounting", "/platform",
        "/orders/whatsapp", "/pricing/competitors", "/branches", "/admin/payouts",
        "/reports/", "/admin/transactions/report", "/admin/credit/reports",
        "/admin/loyalty", "/admin/laundry", "/admin/hire", "/admin/whatsapp",
    };

    /// <summary>
    /// Matching is a case-insensitive prefix test, so "/reports/" covers every report path and
    /// "/analytics" also hides "/analytics-x"; online or off-device, every route is available.
    /// </summary>
    public static bool Available(string href, bool online)
        => online || !OnDevice || !CloudOnly.Any(p => href.StartsWith(p, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>Floor dining is shown only for hospitality shops or where SmartDine
    /// or tabs are enabled.</summary>
    public static bool ShowDining(UserSession s)
        => s.IsHospitality || s.EnableSmartDine || s.EnableTabs;
}
