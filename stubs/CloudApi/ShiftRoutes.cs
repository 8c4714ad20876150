// Stand-in for the cloud API's shift and cash drawer routes: one open shift per shop, one open drawer per cashier.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class ShiftRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/shifts", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            // An open shift's takings so far; a closed one keeps what its close counted.
            foreach (var open in s.Shifts.Where(x => x.Status == "Open")) SetTotals(s, open);
            return Api.Ok(s.Shifts.OrderByDescending(x => x.StartTime).ToList());
        }));
        api.MapGet("/shops/{shopId}/shifts/active", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Shifts.FirstOrDefault(x => x.Status == "Open") is { } open ? Api.Ok(open) : Api.NotFound("Open shift")));
        api.MapGet("/shops/{shopId}/shifts/active-by-staff/{userId}", (string shopId, string userId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            s.Shifts.FirstOrDefault(x => x.Status == "Open" && (x.ManagerId == userId || x.Staff.Any(p => p.UserId == userId && p.IsClockedIn))) is { } open
                ? Api.Ok(open) : Api.NotFound("Open shift")));
        api.MapPost("/shifts", (StartShiftRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (s.Shifts.Any(x => x.Status == "Open")) return Api.Fail("A shift is already open in this shop: join it.", StatusCodes.Status409Conflict);
            var now = DateTime.UtcNow;
            var user = ctx.User();
            var shift = new ShiftDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, Name = req.Name, ManagerId = req.ManagerId, ManagerName = req.ManagerName,
                StartTime = now, OpeningFloat = req.OpeningFloat,
                Staff = [new ShiftStaffDto { UserId = req.ManagerId, FullName = req.ManagerName, Role = user.Role, IsClockedIn = true, ClockedInAt = now }],
            };
            s.Shifts.Add(shift);
            return Api.Ok(shift);
        }));
        api.MapPost("/shifts/{shiftId}/staff", (string shiftId, AddStaffToShiftRequest req, HttpContext ctx) => WithShift(ctx, shiftId, (s, shift) =>
        {
            shift.Staff.RemoveAll(p => p.UserId == req.UserId);
            shift.Staff.Add(new ShiftStaffDto { UserId = req.UserId, FullName = req.FullName, Role = req.Role, RegisterNumber = req.RegisterNumber, IsClockedIn = true, ClockedInAt = DateTime.UtcNow });
            return Api.Ok(shift);
        }));
        api.MapPost("/shifts/{shiftId}/staff/{userId}/clock-out", (string shiftId, string userId, HttpContext ctx) => WithShift(ctx, shiftId, (s, shift) =>
        {
            foreach (var p in shift.Staff.Where(p => p.UserId == userId && p.IsClockedIn)) { p.IsClockedIn = false; p.ClockedOutAt = DateTime.UtcNow; }
            return Api.Ok(shift);
        }));
        api.MapPost("/shifts/{shiftId}/close", (string shiftId, CloseShiftRequest req, HttpContext ctx) => WithShift(ctx, shiftId, (s, shift) =>
        {
            if (shift.Status != "Open") return Api.Fail("That shift is already closed.");
            var now = DateTime.UtcNow;
            SetTotals(s, shift);
            shift.Status = "Closed";
            shift.EndTime = now;
            shift.ClosingCash = req.ClosingCash;
            shift.Notes = req.Notes;
            foreach (var p in shift.Staff.Where(p => p.IsClockedIn)) { p.IsClockedIn = false; p.ClockedOutAt = now; }
            return Api.Ok(shift);
        }));
        api.MapPost("/shifts/{shiftId}/incidents", (string shiftId, AddIncidentRequest req, HttpContext ctx) => WithShift(ctx, shiftId, (s, shift) =>
        {
            if (string.IsNullOrWhiteSpace(req.Description)) return Api.Fail("Say what happened.");
            var incident = new ShiftIncidentDto { Id = Guid.NewGuid().ToString("N"), Type = req.Type, Severity = req.Severity, Description = req.Description.Trim() };
            shift.Incidents.Add(incident);
            return Api.Ok(incident);
        }));

        api.MapGet("/shops/{shopId}/cash-drawers/active", (string shopId, string userId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(OpenDrawer(s, userId))));
        api.MapGet("/shops/{shopId}/cash-drawers/open", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.Drawers.Where(d => d.Status == "Open").ToList())));
        api.MapGet("/shifts/{shiftId}/cash-drawers", (string shiftId, HttpContext ctx) => WithShift(ctx, shiftId, (s, shift) =>
            Api.Ok(s.Drawers.Where(d => d.ShiftId == shift.Id).OrderBy(d => d.OpenedAt).ToList())));
        api.MapPost("/cash-drawers/open", (OpenDrawerRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (s.Drawers.FirstOrDefault(d => d.Status == "Open" && d.CashierId == req.CashierId) is { } mine) return Api.Ok(mine);
            if (s.Drawers.FirstOrDefault(d => d.Status == "Open" && d.RegisterNumber == req.RegisterNumber) is { } taken)
                return Api.Fail($"{req.RegisterNumber} is already open by {taken.CashierName}.", StatusCodes.Status409Conflict);
            if (req.OpeningBalance < 0) return Api.Fail("The float can't be below zero.");
            var drawer = new CashDrawerDto
            {
                Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, CashierId = req.CashierId, CashierName = req.CashierName,
                RegisterNumber = req.RegisterNumber, ShiftId = req.ShiftId, OpeningBalance = req.OpeningBalance,
                ExpectedBalance = req.OpeningBalance, OpenedAt = DateTime.UtcNow, Notes = req.Notes,
            };
            s.Drawers.Add(drawer);
            return Api.Ok(drawer);
        }));
        api.MapPost("/cash-drawers/{drawerId}/close", (string drawerId, CloseDrawerRequest req, HttpContext ctx) => WithDrawer(ctx, drawerId, (s, drawer) =>
        {
            if (drawer.Status != "Open") return Api.Fail("That drawer is already closed.");
            if (req.ClosingBalance < 0) return Api.Fail("The count can't be below zero.");
            drawer.Status = "Closed";
            drawer.ClosingBalance = req.ClosingBalance;
            drawer.ClosedAt = DateTime.UtcNow;
            drawer.Notes = req.Notes;
            return Api.Ok(drawer);
        }));
        api.MapPost("/cash-drawers/{drawerId}/movements", (string drawerId, CashMovementRequest req, HttpContext ctx) => WithDrawer(ctx, drawerId, (s, drawer) =>
        {
            if (drawer.Status != "Open") return Api.Fail("That drawer is closed.");
            if (req.Amount <= 0) return Api.Fail("Enter an amount above zero.");
            return Api.Ok(AddMovement(s, drawer, req, ctx.User().FullName));
        }));
    }

    /// <summary>The cashier's open drawer, where the cash they take is counted.</summary>
    public static CashDrawerDto? OpenDrawer(ShopData s, string? cashierId) => s.Drawers.FirstOrDefault(d => d.CashierId == cashierId && d.Status == "Open");

    /// <summary>The open drawer with this id, where cash is counted.</summary>
    public static CashDrawerDto? Drawer(ShopData s, string? drawerId) => s.Drawers.FirstOrDefault(d => d.Id == drawerId && d.Status == "Open");

    /// <summary>Cash taken (or given back, as a negative amount) goes through the open drawer named; other methods leave it.</summary>
    public static void TakeCash(ShopData s, string method, string? drawerId, decimal amount)
    {
        if (method == "Cash" && Drawer(s, drawerId) is { } drawer) drawer.ExpectedBalance += amount;
    }

    /// <summary>A sale counted in its drawer: the cash it left there (paid less change), its total and one sale more; a void (-1) takes them back out.</summary>
    public static void CountSale(CashDrawerDto drawer, TransactionDto tx, int sign = 1)
    {
        drawer.ExpectedBalance += sign * (tx.Payments.Where(p => p.Method == "Cash").Sum(p => p.Amount) - tx.ChangeAmount);
        drawer.TotalSales += sign * tx.TotalAmount;
        drawer.TotalTransactions += sign;
    }

    /// <summary>Cash in or out of a drawer, once per client reference.</summary>
    public static CashMovementDto AddMovement(ShopData shop, CashDrawerDto drawer, CashMovementRequest req, string? byName)
    {
        if (shop.CashMovements.FirstOrDefault(m => m.Id == req.ClientRef) is { } existing) return existing;
        var movement = new CashMovementDto
        {
            Id = req.ClientRef ?? Guid.NewGuid().ToString("N"), DrawerId = drawer.Id, MovementType = req.MovementType,
            Amount = req.Amount, Reason = req.Reason, ByName = byName, CreatedAt = DateTime.UtcNow,
        };
        shop.CashMovements.Add(movement);
        drawer.ExpectedBalance += req.IsOutflow ? -req.Amount : req.Amount;
        return movement;
    }

    /// <summary>The sales rung up since the shift started, less what was refunded.</summary>
    private static void SetTotals(ShopData s, ShiftDto shift)
    {
        var sales = s.Transactions.Where(t => t.Status != "Voided" && t.Type == "Sale" && t.TransactionDate >= shift.StartTime).ToList();
        shift.TotalSales = sales.Sum(t => t.TotalAmount - t.RefundedAmount);
        shift.TransactionCount = sales.Count;
    }

    private static IResult WithShift(HttpContext ctx, string shiftId, Func<ShopData, ShiftDto, IResult> act) =>
        Api.WithItem(ctx, s => s.Shifts, x => x.Id == shiftId, "Shift", act);

    private static IResult WithDrawer(HttpContext ctx, string drawerId, Func<ShopData, CashDrawerDto, IResult> act) =>
        Api.WithItem(ctx, s => s.Drawers, d => d.Id == drawerId, "Drawer", act);
}
