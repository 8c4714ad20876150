// Stand-in for the cloud API's back-office lists: tabs, purchasing, accounting events, credit, workforce (and its clocking kiosk), payroll.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class BackOfficeRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/tabs", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.Tabs.ToList())));
        api.MapGet("/shops/{shopId}/kitchen/orders", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.KitchenOrders.ToList())));
        api.MapGet("/financial-events/{shopId}/failed", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.FinancialEvents.Where(e => e.Status == "Failed").ToList())));
        api.MapGet("/workforce/{shopId}/board", (string shopId, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, s => Api.Ok(new BoardDto
        {
            Rows = store.Users.Where(u => u.ShopId == s.Id && u.IsActive)
                .Select(u => (User: u, Status: Status(s, u))).Select(x => new BoardRowDto
                {
                    Employee = new NamedItemDto { Id = x.User.Id, FullName = x.User.FullName }, State = x.Status.State,
                    Since = x.Status.State == ClockState.OnBreak ? x.Status.OpenEntry!.Breaks[^1].Start : x.Status.OpenEntry?.ClockIn,
                    HasException = s.TimeEntries.Any(e => e.EmployeeId == x.User.Id && e.Exceptions.Any(c => c.ResolvedAt is null)),
                }).ToList(),
            NeedsReview = s.TimeEntries.Count(e => e.Exceptions.Any(x => x.ResolvedAt is null)),
        })));
        api.MapPost("/workforce/kiosk/identify", (KioskIdentifyRequest req, HttpContext ctx, Store store) => Api.WithShop(ctx, req.ShopId, s =>
            Kiosk(s, store, req.EmployeeNumber, req.Pin, out var who) ?? Api.Ok(new KioskIdentifyResponse
            {
                Employee = new KioskEmployeeDto { Id = who!.Id, Name = who.FullName, EmployeeNumber = who.EmployeeNumber! },
                Status = Status(s, who),
            })));
        api.MapPost("/workforce/kiosk/clock", (KioskClockRequest req, HttpContext ctx, Store store) => Api.WithShop(ctx, req.ShopId, s =>
            Kiosk(s, store, req.EmployeeNumber, req.Pin, out var who) ?? Clock(s, who!, req.Action)));
        api.MapGet("/workforce/{shopId}/leave", (string shopId, LeaveRequestStatus? status, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Leave.Where(l => status is null || l.Status == status).ToList())));
        api.MapGet("/workforce/{shopId}/loans", (string shopId, bool? activeOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Loans.Where(l => activeOnly != true || l.Status == LoanStatus.Active).ToList())));
        api.MapGet("/payroll/{shopId}/runs", (string shopId, int? take, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.PayRuns.OrderByDescending(r => r.CreatedAt).Take(take ?? 20).ToList())));
    }

    /// <summary>The kiosk's checks: clocking switched on, not too many wrong PINs, the number and PIN match. Null when they pass.</summary>
    private static IResult? Kiosk(ShopData s, Store store, string number, string pin, out StoredUser? who)
    {
        who = null;
        if (!s.Modules.Contains("workforce")) return Api.Fail("Clocking is not switched on for this shop.", StatusCodes.Status403Forbidden);
        var now = DateTime.UtcNow;
        var failures = s.KioskFailures.GetValueOrDefault(number);
        if (now - failures.Since > TimeSpan.FromMinutes(1)) failures = (0, now);
        if (failures.Count >= 5) return Api.Fail("Too many tries.", StatusCodes.Status429TooManyRequests);
        var hash = Store.Hash(s.Id + "|" + pin);
        who = store.Users.FirstOrDefault(u => u.ShopId == s.Id && u.IsActive && u.EmployeeNumber == number && u.PinHash == hash);
        if (who is not null) { s.KioskFailures.Remove(number); return null; }
        s.KioskFailures[number] = (failures.Count + 1, failures.Since);
        return Api.Fail("Employee number or PIN is wrong.", StatusCodes.Status401Unauthorized);
    }

    /// <summary>Where someone is on the clock, from their time entries.</summary>
    internal static AttendanceStatusDto Status(ShopData s, StoredUser u)
    {
        var now = DateTime.UtcNow;
        var open = s.TimeEntries.FirstOrDefault(e => e.EmployeeId == u.Id && e.ClockOut is null);
        var worked = s.TimeEntries.Where(e => e.EmployeeId == u.Id && e.WorkDate == WorkforceRoutes.Day(now))
            .Sum(e => ((e.ClockOut ?? now) - e.ClockIn - TimeSpan.FromTicks(e.Breaks.Sum(b => ((b.End ?? now) - b.Start).Ticks))).TotalMinutes);
        return new AttendanceStatusDto
        {
            State = open is null ? ClockState.Out : open.Breaks.Any(b => b.End is null) ? ClockState.OnBreak : ClockState.In,
            OpenEntry = open,
            TodayWorkedMinutes = (int)worked,
        };
    }

    /// <summary>A clocking at the kiosk, or from <paramref name="at"/> (a phone's location, with its selfie), kept on the entry.</summary>
    internal static IResult Clock(ShopData s, StoredUser who, ClockAction action, GeoPointDto? at = null)
    {
        var now = DateTime.UtcNow;
        var status = Status(s, who);
        var entry = status.OpenEntry;
        string? refused = (action, status.State) switch
        {
            (ClockAction.ClockIn, not ClockState.Out) => "You are already clocked in.",
            (not ClockAction.ClockIn, ClockState.Out) => "You are not clocked in.",
            (ClockAction.StartBreak, ClockState.OnBreak) => "You are already on a break.",
            (ClockAction.EndBreak, not ClockState.OnBreak) => "You are not on a break.",
            _ => null,
        };
        if (refused is not null) return Api.Fail(refused, StatusCodes.Status409Conflict);
        switch (action)
        {
            case ClockAction.ClockIn:
                entry = new TimeEntryDto { Id = Guid.NewGuid().ToString("N"), EmployeeId = who.Id, EmployeeName = who.FullName, WorkDate = WorkforceRoutes.Day(now), ClockIn = now, ClockInLocation = at };
                s.TimeEntries.Add(entry);
                break;
            case ClockAction.StartBreak: entry!.Breaks.Add(new BreakPeriodDto { Start = now }); break;
            case ClockAction.EndBreak: entry!.Breaks[^1].End = now; break;
            case ClockAction.ClockOut:
                foreach (var b in entry!.Breaks.Where(b => b.End is null)) b.End = now;
                entry.ClockOut = now;
                entry.ClockOutLocation = at;
                WorkforceRoutes.Flag(s, entry);
                break;
        }
        var state = Status(s, who).State;
        return Api.Ok(new ClockResultDto
        {
            State = state, Entry = entry,
            Message = action switch
            {
                ClockAction.ClockIn => "Clocked in. Have a good shift.",
                ClockAction.StartBreak => "Enjoy your break.",
                ClockAction.EndBreak => "Welcome back.",
                _ => "Clocked out. See you next time.",
            },
        });
    }
}
