/*
 * Shows one credit report at a time for the session's shop, picked from a fixed list, and
 * downloads the same report as CSV. The kind, plus a date range for period reports, goes to the
 * credit service, and LoadAsync reloads _report after a kind change. Rows are filtered in memory
 * by the search text, and Show formats each cell for display.
 */
using System.Collections;
using System.Globalization;
using belvaTo.Admin.Shared.Infrastructure;
using belvaTo.Admin.Shared.Shared.Components.Common;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace belvaTo.Admin.Shared.Features.Credit.Pages;

/// <summary>Every credit report, one reader. The same shapes ship as CSV for books the shop works outside.</summary>
public partial class CreditReportsPage
{
    /// <summary>
    /// Only used on first load, and only if it names a listed report kind.
    /// </summary>
    [SupplyParameterFromQuery(Name = "report")] public string? ReportQuery { get; set; }

    string _kind = "outstanding";
    string _search = "";
    DateTime? _from = DateTime.Today.AddDays(-30), _to = DateTime.Today;
    bool _loading = true, _exporting;
    string? _error;
    CreditReportDto? _report;

    static readonly (string Value, string Label, bool Period)[] Reports =
    {
        ("daily-sheet", "Daily account sheet (bought, paid, owing)", true),
        ("outstanding", "Customer outstanding balances", false),
        ("overdue", "Overdue accounts", false),
        ("ageing", "Ageing", false),
        ("over-limit", "Customers over their credit limit", false),
        ("credit-sales", "Credit sales", true),
        ("payments", "Customer payments", true),
        ("limit-changes", "Credit limit changes", true),
        ("approvals", "Credit approvals", true),
        ("reminders", "Payment reminder history", true),
        ("audit", "Credit audit trail", true),
    };

    string ShopId => Session.ShopId ?? "";
    /// <summary>
    /// First throws if _kind is not listed, so _kind should only take values from Reports.
    /// </summary>
    bool UsesPeriod => Reports.First(r => r.Value == _kind).Period;
    DateTime? From => UsesPeriod ? _from : null;
    /// <summary>
    /// Passes midnight after the chosen end day, so a 5th end date goes out as the 6th at 00:00.
    /// </summary>
    DateTime? To => UsesPeriod ? _to?.Date.AddDays(1) : null;

    /// <summary>
    /// Search matches raw cell text, not the text Show displays.
    /// </summary>
    IEnumerable<List<string>> Rows => (_report?.Rows ?? new())
        .Where(r => _search.Length == 0 || r.Any(c => c.Contains(_search, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Empty input is rejected before parsing; NumberStyles.Number allows a sign and thousands
    /// separators.
    /// </summary>
    static bool IsNumber(string v) => v.Length > 0 && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out _);

    /// <summary>Numbers to 2dp, timestamps human — the report travels as plain strings.</summary>
    static string Show(string v)
    {
        var inv = CultureInfo.InvariantCulture;
        // Only strings with exactly two decimals count as money, so "-12.50" is formatted but
        // "12.5" or "3" is shown as is.
        if (System.Text.RegularExpressions.Regex.IsMatch(v, @"^-?\d+\.\d{2}$") && decimal.TryParse(v, NumberStyles.Number, inv, out var m)) return Money.F(m)!;
        if (DateTime.TryParseExact(v, new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss" }, inv,
                DateTimeStyles.None, out var d))
            return d.TimeOfDay == TimeSpan.Zero ? d.ToString("d MMM yyyy") : d.ToString("d MMM yyyy HH:mm");
        return v;
    }

    protected override async Task OnInitializedAsync()
    {
        if (ReportQuery is { } q && Reports.Any(r => r.Value == q))
        {
            _kind = q;
            // The daily sheet starts on today, not on the default 30-day range.
            if (q == "daily-sheet") _from = _to = DateTime.Today;
        }
        await LoadAsync();
    }

    async Task KindChangedAsync()
    {
        if (_kind == "daily-sheet") _from = _to = DateTime.Today;
        await LoadAsync();
    }

    async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        // Data and Error replace the previous result together, so a failed load clears the old
        // report.
        var r = await Credit.GetReportAsync(ShopId, _kind, From, To);
        _report = r.Data;
        _error = r.Error;
        _loading = false;
    }

    /// <summary>The page's icons, by their short names.</summary>
    static class Icons
    {
        public const string BarChart = MudBlazor.Icons.Material.Rounded.BarChart;
        public const string ArrowBack = MudBlazor.Icons.Material.Rounded.ArrowBack;
        public const string FileDownload = MudBlazor.Icons.Material.Rounded.FileDownload;
        public const string Search = MudBlazor.Icons.Material.Rounded.Search;
        public const string CloudOff = MudBlazor.Icons.Material.Rounded.CloudOff;
    }

    async Task Export()
    {
        _exporting = true;
        var r = await Credit.DownloadReportCsvAsync(ShopId, _kind, From, To);
        // Cleared before the result is checked, so a failed export also releases the flag.
        _exporting = false;
        if (!r.Ok || r.Data is null)
        {
            Snackbar.Add(r.Error ?? "Export failed.", Severity.Error);
            return;
        }
        // The file name carries the local download date, not the report period.
        await Files.SaveAsync($"credit-{_kind}-{DateTime.Now:yyyyMMdd}.csv", "text/csv", r.Data);
    }
}
