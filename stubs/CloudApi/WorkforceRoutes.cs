// Stand-in for the cloud API's workforce routes beside the board and kiosk: settings, employees, a manager's
// time entries, clocking selfies, leave and its balances, loans.
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class WorkforceRoutes
{
    /// <summary>Leave that is paid and drawn from a balance; the other kinds are unpaid.</summary>
    public static readonly LeaveType[] PaidLeave = [LeaveType.Annual, LeaveType.Sick, LeaveType.FamilyResponsibility];

    /// <summary>Annual leave builds up at one day for every 17 days worked (South Africa's basic conditions of employment).</summary>
    public const decimal DaysWorkedPerLeaveDay = 17;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/workforce/{shopId}/settings", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Settings(s))));
        api.MapPut("/workforce/settings", (WorkforceSettingsDto body, HttpContext ctx) => Api.WithShop(ctx, body.ShopId, s =>
        {
            foreach (var t in body.ShiftTemplates.Where(t => t.Id == "")) t.Id = Guid.NewGuid().ToString("N");
            foreach (var n in body.Departments.Concat(body.Positions).Where(n => n.Id == "")) n.Id = Guid.NewGuid().ToString("N");
            body.ShopId = s.Id;
            s.Workforce = body;
            return Api.Ok(body);
        }));
        api.MapGet("/workforce/{shopId}/employees", (string shopId, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(Employees(store, s).Select(u => new EmployeeDto
            {
                Id = u.Id, DisplayName = u.FullName, EmployeeNumber = u.EmployeeNumber ?? "", Leave = Balances(s, u, DateOnly.MaxValue, DateOnly.MaxValue),
                Pay = new EmployeePayDto { Frequency = u.Pay!.Frequency, HourlyRate = u.Pay.HourlyRate, Earnings = u.Pay.Earnings, Deductions = u.Pay.Deductions },
            }).ToList())));
        api.MapPut("/workforce/employees/{employeeId}/pay", (string employeeId, EmployeePayDto pay, HttpContext ctx, Store store) => WithEmployee(ctx, store, employeeId, (_, who) =>
        {
            (who.Pay!.Frequency, who.Pay.HourlyRate, who.Pay.Earnings, who.Pay.Deductions) = (pay.Frequency, pay.HourlyRate, pay.Earnings, pay.Deductions);
            return Api.Ok(pay);
        }));
        api.MapGet("/workforce/{shopId}/entries", (string shopId, DateOnly from, DateOnly to, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.TimeEntries.Where(e => DateOnly.Parse(e.WorkDate) is var d && d >= from && d <= to).OrderByDescending(e => e.ClockIn).ToList())));

        api.MapPost("/workforce/entries", (ManualEntryRequest req, HttpContext ctx, Store store) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (Employees(store, s).FirstOrDefault(u => u.Id == req.EmployeeId) is not { } who) return Api.NotFound("Employee");
            if (req.ClockOut <= req.ClockIn) return Api.Fail("Clock-out must be after clock-in.");
            if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Give the reason for the entry.");
            var entry = new TimeEntryDto
            {
                Id = Guid.NewGuid().ToString("N"), EmployeeId = who.Id, EmployeeName = who.FullName, WorkDate = Day(req.ClockIn),
                ClockIn = req.ClockIn, ClockOut = req.ClockOut, ShiftTemplateId = req.ShiftTemplateId, Breaks = req.Breaks ?? [],
                Exceptions = [new() { Type = AttendanceExceptionType.AddedByManager, Detail = $"{req.Reason} ({ctx.User().FullName})", ResolvedAt = DateTime.UtcNow }],
            };
            s.TimeEntries.Add(entry);
            Flag(s, entry);
            return Api.Ok(entry);
        }));
        api.MapPut("/workforce/entries/{entryId}", (string entryId, EditEntryRequest req, HttpContext ctx) =>
            Api.WithItem(ctx, s => s.TimeEntries, e => e.Id == entryId, "Time entry", (s, entry) =>
            {
                var clockIn = req.ClockIn ?? entry.ClockIn;
                if (req.ClockOut <= clockIn) return Api.Fail("Clock-out must be after clock-in.");
                if (string.IsNullOrWhiteSpace(req.Reason)) return Api.Fail("Give the reason for the change.");
                entry.ClockIn = clockIn;
                entry.WorkDate = Day(clockIn);
                entry.ClockOut = req.ClockOut;
                entry.ShiftTemplateId = req.ShiftTemplateId;
                if (req.Breaks is not null) entry.Breaks = req.Breaks;
                // Saving a correction approves the entry: what it was flagged for has been looked at.
                var now = DateTime.UtcNow;
                foreach (var x in entry.Exceptions.Where(x => x.ResolvedAt is null)) x.ResolvedAt = now;
                entry.Exceptions.Add(new() { Type = AttendanceExceptionType.EditedByManager, Detail = $"{req.Reason} ({ctx.User().FullName})", ResolvedAt = now });
                return Api.Ok(entry);
            }));
        api.MapGet("/workforce/photos/{photoId}", (string photoId, string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.ClockPhotos.TryGetValue(photoId, out var photo) ? Api.Ok(photo) : Api.NotFound("Photo")));

        api.MapGet("/workforce/employees/{employeeId}/working-days", (string employeeId, DateOnly from, DateOnly to, HttpContext ctx, Store store) =>
            WithEmployee(ctx, store, employeeId, (s, _) => Api.Ok(new WorkingDaysDto { Days = WorkingDays(s, from, to) })));
        api.MapPost("/workforce/leave", (LeaveRequestBody body, HttpContext ctx, Store store) =>
            WithEmployee(ctx, store, body.EmployeeId ?? "", (s, who) => AddLeave(s, who, body, body.AutoApprove)));
        api.MapPost("/workforce/me/leave", (LeaveRequestBody body, HttpContext ctx, Store store) =>
            WithEmployee(ctx, store, ctx.User().Id, (s, who) => AddLeave(s, who, body, false)));
        api.MapPost("/workforce/leave/{leaveId}/decide", (string leaveId, LeaveRequestStatus status, HttpContext ctx, Store store) =>
            Api.WithItem(ctx, s => s.Leave, l => l.Id == leaveId, "Leave request", (s, leave) =>
            {
                if (leave.Status != LeaveRequestStatus.Pending) return Api.Fail("That request has been decided.");
                if (status == LeaveRequestStatus.Approved && Short(s, store.Users.Single(u => u.Id == leave.Employee.Id), leave.Type, leave.Days) is { } shortBy)
                    return Api.Fail(shortBy);
                leave.Status = status == LeaveRequestStatus.Approved ? status : LeaveRequestStatus.Declined;
                return Api.Ok(leave);
            }));
        api.MapPost("/workforce/leave/adjust", (LeaveAdjustRequest req, HttpContext ctx, Store store) => WithEmployee(ctx, store, req.EmployeeId, (s, who) =>
        {
            if (req.Days == 0) return Api.Fail("Enter the days to add or take away.");
            if (string.IsNullOrWhiteSpace(req.Note)) return Api.Fail("Say why the balance changes.");
            s.LeaveAdjustments.Add((who.Id, req, DateTime.UtcNow));
            return Api.Ok(Balances(s, who, DateOnly.MaxValue, DateOnly.MaxValue).Single(b => b.Type == req.Type));
        }));

        api.MapPost("/workforce/loans", (LoanRequestBody body, HttpContext ctx, Store store) =>
            WithEmployee(ctx, store, body.EmployeeId ?? "", (s, who) => AddLoan(s, who, body, LoanStatus.Active)));
        api.MapPost("/workforce/me/loans", (LoanRequestBody body, HttpContext ctx, Store store) =>
            WithEmployee(ctx, store, ctx.User().Id, (s, who) => AddLoan(s, who, body, LoanStatus.Requested)));
    }

    /// <summary>The shop's day (yyyy-MM-dd) that a stored UTC time falls on.</summary>
    public static string Day(DateTime utc) => ShopDay.ToShop(utc).ToString("yyyy-MM-dd");

    /// <summary>The shop's settings, made with the shop's country the first time they are read.</summary>
    public static WorkforceSettingsDto Settings(ShopData s) =>
        s.Workforce ??= new WorkforceSettingsDto { ShopId = s.Id, CountryCode = s.Locale.CountryIsoCode };

    /// <summary>The people the shop's payroll pays.</summary>
    public static IEnumerable<StoredUser> Employees(Store store, ShopData s) =>
        store.Users.Where(u => u.ShopId == s.Id && u.IsActive && u.Pay is not null).OrderBy(u => u.FullName);

    /// <summary>Time worked on an entry: clock-out less clock-in less its unpaid breaks; 0 while it is open.</summary>
    public static TimeSpan Worked(ShopData s, TimeEntryDto e)
    {
        if (e.ClockOut is not { } end) return TimeSpan.Zero;
        var breaksPaid = Settings(s).Clocking.BreaksPaidByDefault;
        var unpaid = e.Breaks.Where(b => b.End is not null && !b.Paid && !breaksPaid).Sum(b => (b.End!.Value - b.Start).Ticks);
        return end - e.ClockIn - TimeSpan.FromTicks(unpaid);
    }

    /// <summary>Flags a finished entry for a manager: longer than the shop's long-shift limit, or overlapping another of the person's entries.</summary>
    public static void Flag(ShopData s, TimeEntryDto e)
    {
        if (e.ClockOut is not { } end) return;
        var worked = Worked(s, e);
        if (worked.TotalHours > Settings(s).Clocking.LongShiftHours)
            e.Exceptions.Add(new() { Type = AttendanceExceptionType.ExtendedShift, Detail = $"{worked.TotalHours:0.#} hours" });
        if (s.TimeEntries.FirstOrDefault(o => o != e && o.EmployeeId == e.EmployeeId && o.ClockIn < end && (o.ClockOut ?? DateTime.MaxValue) > e.ClockIn) is { } other)
            e.Exceptions.Add(new() { Type = AttendanceExceptionType.Duplicate, Detail = $"Overlaps the entry from {ShopDay.ToShop(other.ClockIn):HH:mm}" });
    }

    /// <summary>Weekdays between two dates, both included, less the shop's extra holidays.</summary>
    public static decimal WorkingDays(ShopData s, DateOnly from, DateOnly to)
    {
        var holidays = Settings(s).ExtraHolidays;
        var days = 0;
        for (var d = from; d <= to; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !holidays.Contains(d.ToString("yyyy-MM-dd"))) days++;
        return days;
    }

    /// <summary>
    /// Each paid kind of leave before a period starts (opening: every adjustment so far, plus what
    /// days worked before it built up, less leave taken before it), and what the period adds and takes.
    /// </summary>
    public static List<LeaveBalanceDto> Balances(ShopData s, StoredUser who, DateOnly start, DateOnly end)
    {
        var daysWorked = s.TimeEntries.Where(e => e.EmployeeId == who.Id && e.ClockOut is not null).Select(e => DateOnly.Parse(e.WorkDate)).Distinct().ToList();
        var taken = s.Leave.Where(l => l.Employee.Id == who.Id && l.Status == LeaveRequestStatus.Approved).ToList();
        return PaidLeave.Select(type =>
        {
            decimal Accrual(Func<DateOnly, bool> when) => type == LeaveType.Annual ? Math.Round(daysWorked.Count(when) / DaysWorkedPerLeaveDay, 2) : 0;
            decimal Taken(Func<DateOnly, bool> when) => taken.Where(l => l.Type == type && when(DateOnly.FromDateTime(l.From))).Sum(l => l.Days);
            var b = new LeaveBalanceDto
            {
                Type = type,
                Opening = s.LeaveAdjustments.Where(a => a.EmployeeId == who.Id && a.Change.Type == type).Sum(a => a.Change.Days) + Accrual(d => d < start) - Taken(d => d < start),
                Accrued = Accrual(d => d >= start && d <= end),
                Taken = Taken(d => d >= start && d <= end),
            };
            b.Closing = b.Opening + b.Accrued - b.Taken;
            return b;
        }).ToList();
    }

    private static IResult AddLeave(ShopData s, StoredUser who, LeaveRequestBody body, bool approve)
    {
        if (body.End < body.Start) return Api.Fail("The last day is before the first.");
        var days = body.Days ?? WorkingDays(s, body.Start, body.End);
        if (days <= 0) return Api.Fail("There are no working days between those dates.");
        if (Short(s, who, body.Type, days) is { } shortBy) return Api.Fail(shortBy);
        var leave = new LeaveRequestDto
        {
            Id = Guid.NewGuid().ToString("N"), Employee = new NamedItemDto { Id = who.Id, Name = who.FullName }, Type = body.Type,
            Status = approve ? LeaveRequestStatus.Approved : LeaveRequestStatus.Pending,
            From = body.Start.ToDateTime(TimeOnly.MinValue), To = body.End.ToDateTime(TimeOnly.MinValue), Days = days,
        };
        s.Leave.Add(leave);
        return Api.Ok(leave);
    }

    /// <summary>Why paid leave of so many days is more than the balance left, or null when it fits.</summary>
    private static string? Short(ShopData s, StoredUser who, LeaveType type, decimal days)
    {
        if (!PaidLeave.Contains(type)) return null;
        var left = Balances(s, who, DateOnly.MaxValue, DateOnly.MaxValue).Single(b => b.Type == type).Closing;
        return days > left ? $"{who.FullName} has {left:0.##} day(s) of {Name(type)} leave left, and this asks for {days:0.##}." : null;
    }

    private static string Name(LeaveType t) => t == LeaveType.FamilyResponsibility ? "family responsibility" : t.ToString().ToLowerInvariant();

    private static IResult AddLoan(ShopData s, StoredUser who, LoanRequestBody body, LoanStatus status)
    {
        if (body.Amount <= 0) return Api.Fail("Enter an amount above zero.");
        if (body.Instalments < 1) return Api.Fail("Repay it over one pay run or more.");
        var loan = new LoanDto
        {
            Id = Guid.NewGuid().ToString("N"), Employee = new NamedItemDto { Id = who.Id, Name = who.FullName },
            Amount = body.Amount, Balance = body.Amount, Instalments = body.Instalments, Status = status,
        };
        s.Loans.Add(loan);
        return Api.Ok(loan);
    }

    /// <summary>Runs <paramref name="act"/> on an employee of a shop the caller may see, under the store's lock, or answers 404.</summary>
    private static IResult WithEmployee(HttpContext ctx, Store store, string employeeId, Func<ShopData, StoredUser, IResult> act)
    {
        var who = store.Users.FirstOrDefault(u => u.Id == employeeId && u.ShopId is not null && u.Pay is not null);
        return who is null ? Api.NotFound("Employee") : Api.WithShop(ctx, who.ShopId!, s => act(s, who));
    }
}
