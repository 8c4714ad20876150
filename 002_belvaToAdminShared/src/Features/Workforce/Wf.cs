using System.Globalization;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Admin.Shared.Features.Workforce;

/// <summary>
/// Formatting shared by both Workforce surfaces, kept in one place so
/// the manager's SPA and the Blazor Server app can never drift (the
/// money/hours/date display is identical on both).
///
/// <para>Numbers are formatted with the invariant culture, money with the
/// configured currency symbol, and times in the local clock.</para>
/// </summary>
public static class Wf
{
    private static readonly CultureInfo Za = CultureInfo.InvariantCulture;
    private static string _symbol = "R";

    /// <summary>Set the trading currency symbol once at shell startup
    /// (from the fiscal region), so the whole module shows the right
    /// money instead of assuming rands.</summary>
    public static string Symbol
    {
        // The resolver wins over the setter whenever it is wired; a null return falls back to the
        // stored symbol.
        get => SymbolResolver?.Invoke() ?? _symbol;
        set => _symbol = value;
    }

    /// <summary>Optional live source for the currency symbol. The module
    /// store is populated a beat after startup; wiring this to it means a
    /// foreign build shows its own currency instead of latching on "R"
    /// forever. The static <see cref="Symbol"/> remains as a fallback for
    /// callers that never wire it.</summary>
    public static Func<string>? SymbolResolver { get; set; }

    /// <summary>
    /// The sign goes before the symbol, so -1234.5 reads "-R1,234.50" and not "R-1,234.50".
    /// </summary>
    public static string R(decimal v) => $"{(v < 0 ? "-" : "")}{Symbol}{Math.Abs(v).ToString("N2", Za)}";
    public static string R0(decimal v) => $"{(v < 0 ? "-" : "")}{Symbol}{Math.Abs(v).ToString("N0", Za)}";

    /// <summary>A duration in minutes as "1h 30m".</summary>
    public static string H(int minutes) => minutes < 0 ? "–" : $"{minutes / 60}h {minutes % 60:00}m";

    /// <summary>Rostered hours as carried on a shift ("7h", "7.5h").</summary>
    public static string H(decimal hours) => hours == 0 ? "0h" : $"{hours:0.##}h";

    /// <summary>The local clock time of a UTC timestamp — what people
    /// punched and what the roster shows. ASSUMES the browser is in the
    /// store's timezone (a store clocks in where it is).</summary>
    public static string T(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("HH:mm");

    /// <summary>Local date + time of a UTC timestamp.</summary>
    public static string DT(DateTime utc) => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime().ToString("ddd d MMM HH:mm");

    /// <summary>A yyyy-MM-dd day string (the week/roster grid keys) in the
    /// store's local long form.</summary>
    public static string D(string iso) =>
        DateOnly.TryParse(iso, out var d) ? d.ToString("ddd d MMM yyyy") : iso;

    public static string DShort(string iso) =>
        DateOnly.TryParse(iso, out var d) ? d.ToString("d MMM") : iso;

    /// <summary>yyyy-MM-dd of a date — the API/storage form.</summary>
    public static string Iso(DateTime d) => d.ToString("yyyy-MM-dd");
    public static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>"hh:mm" of a minute count (rosters store HH:mm:ss).</summary>
    public static string Mins(int m) => $"{m / 60:00}:{m % 60:00}";

    /// <summary>A <see cref="TimeSpan"/>, possibly null, as minutes.</summary>
    public static int ToMins(TimeSpan? t) => t is null ? 0 : (int)t.Value.TotalMinutes;

    /// <summary>
    /// Only the names that read badly get their own text; any other value shows its enum name.
    /// </summary>
    public static string Leave(LeaveType t) => t switch
    {
        LeaveType.FamilyResponsibility => "Family responsibility",
        _ => t.ToString(),
    };

    public static string Exception(AttendanceExceptionType t) => t switch
    {
        AttendanceExceptionType.MissingClockOut => "Forgot to clock out",
        AttendanceExceptionType.OutsideGeofence => "Outside workplace",
        AttendanceExceptionType.OutOfSchedule => "Not on roster",
        AttendanceExceptionType.Late => "Late",
        AttendanceExceptionType.EarlyDeparture => "Left early",
        AttendanceExceptionType.ExtendedShift => "Very long shift",
        AttendanceExceptionType.OvertimeExceeded => "Overtime over limit",
        AttendanceExceptionType.AddedByManager => "Added by manager",
        AttendanceExceptionType.EditedByManager => "Edited by manager",
        AttendanceExceptionType.Duplicate => "Duplicate",
        AttendanceExceptionType.SelfReportedTime => "Time reported by employee",
        _ => t.ToString(),
    };

    public static string Status(PayRunStatus s) => s switch
    {
        PayRunStatus.Draft => "Ready to review",
        PayRunStatus.Approved => "Approved — finalise to lock",
        PayRunStatus.Finalised => "Finalised — pay staff",
        _ => s.ToString(),
    };

    /// <summary>
    /// The week starts on Monday, unlike the DayOfWeek numbering, where Sunday is 0.
    /// </summary>
    public static readonly DayOfWeek[] Week =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    /// <summary>
    /// This takes the first three letters of the English enum name, so it does not change with the
    /// culture.
    /// </summary>
    public static string Day(DayOfWeek d) => d.ToString()[..3];
}
