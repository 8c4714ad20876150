// Stand-in for the cloud API's payroll routes: country rule packs, pay runs calculated from clocked hours, leave,
// loans and recurring pay items, the monthly EMP201 figures, and supplier payout batches.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

/// <summary>
/// A country's payroll rules in their plainest form: tax at one rate on income above the yearly
/// threshold, the employee's and the employer's social security, and the employer's levy, each a
/// share of gross pay.
/// </summary>
public sealed record PayrollRules(PayrollCountryDto Country, decimal TaxRate, decimal TaxThreshold, decimal SocialSecurityRate, decimal LevyRate);

public static class PayrollRoutes
{
    public static readonly PayrollRules[] Countries =
    [
        new(new PayrollCountryDto
        {
            CountryCode = "ZA", CountryName = "South Africa", TaxAuthority = "SARS", CurrencySymbol = "R",
            SocialSecurityName = "UIF", PayrollLevyName = "SDL", Verified = false, RuleSetVersion = "ZA-2026.1",
            TaxYearStart = "2026-03-01", TaxYearEnd = "2027-02-28",
        }, TaxRate: 0.18m, TaxThreshold: 95_750m, SocialSecurityRate: 0.01m, LevyRate: 0.01m),
    ];

    /// <summary>A weekday's hours past this are overtime.</summary>
    public const int OrdinaryMinutesPerDay = 9 * 60;

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/payroll/countries", () => Api.Ok(Countries.Select(c => c.Country).ToList()));
        api.MapGet("/payroll/{shopId}/suggest", (string shopId, PayFrequency frequency, HttpContext ctx, Store store) => Api.WithShop(ctx, shopId, s =>
        {
            var last = s.PayRuns.Where(r => r.Frequency == frequency && r.Status != PayRunStatus.Cancelled).MaxBy(r => r.PeriodEnd);
            var today = DateOnly.FromDateTime(DateTime.Today);
            var start = last is not null ? DateOnly.Parse(last.PeriodEnd).AddDays(1)
                : frequency == PayFrequency.Monthly ? new DateOnly(today.Year, today.Month, 1)
                : today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
            var end = frequency switch
            {
                PayFrequency.Weekly => start.AddDays(6),
                PayFrequency.Fortnightly => start.AddDays(13),
                _ => new DateOnly(start.Year, start.Month, 1).AddMonths(1).AddDays(-1),
            };
            return Api.Ok(new PeriodSuggestionDto
            {
                PeriodStart = start, PeriodEnd = end, PayDate = end,
                EmployeeCount = WorkforceRoutes.Employees(store, s).Count(u => u.Pay!.Frequency == frequency),
            });
        }));
        api.MapPost("/payroll/runs", (CreatePayRunRequest req, HttpContext ctx, Store store) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (req.PeriodEnd < req.PeriodStart) return Api.Fail("The period ends before it starts.");
            var people = WorkforceRoutes.Employees(store, s)
                .Where(u => req.EmployeeIds is { Count: > 0 } ids ? ids.Contains(u.Id) : u.Pay!.Frequency == req.Frequency).ToList();
            if (people.Count == 0) return Api.Fail($"Nobody here is paid {req.Frequency.ToString().ToLowerInvariant()}.");
            var run = new PayRunDto
            {
                Id = Guid.NewGuid().ToString("N"), Reference = $"PR-{s.PayRuns.Count + 1:0000}", Status = PayRunStatus.Calculated,
                Frequency = req.Frequency, PeriodStart = Iso(req.PeriodStart), PeriodEnd = Iso(req.PeriodEnd), PayDate = Iso(req.PayDate),
                CreatedAt = DateTime.UtcNow,
            };
            var slips = people.Select(u => Payslip(s, u, run, req.PeriodStart, req.PeriodEnd)).ToList();
            run.Totals = Sum(slips);
            run.Blockers = slips.Count(p => p.Warnings.Any(w => w.StartsWith(ToReview)));
            s.PayRuns.Add(run);
            s.Payslips.AddRange(slips);
            return Api.Ok(run);
        }));
        api.MapGet("/payroll/runs/{runId}", (string runId, HttpContext ctx) => Api.WithItem(ctx, s => s.PayRuns, r => r.Id == runId, "Pay run", (_, run) => Api.Ok(run)));
        api.MapGet("/payroll/runs/{runId}/payslips", (string runId, HttpContext ctx) => Api.WithItem(ctx, s => s.PayRuns, r => r.Id == runId, "Pay run", (s, run) =>
            Api.Ok(s.Payslips.Where(p => p.PayRunId == run.Id).ToList())));
        // Calculated → Approved (once no payslip has time to review) → Finalised, which locks the payslips, takes their loan repayments off the loans and counts on the EMP201.
        api.MapPost("/payroll/runs/{runId}/status", (string runId, PayRunStatus status, HttpContext ctx) => Api.WithItem(ctx, s => s.PayRuns, r => r.Id == runId, "Pay run", (s, run) =>
        {
            var from = status switch { PayRunStatus.Approved => PayRunStatus.Calculated, PayRunStatus.Finalised => PayRunStatus.Approved, _ => (PayRunStatus?)null };
            if (run.Status != from) return Api.Fail($"A {run.Status.ToString().ToLowerInvariant()} run can't be made {status.ToString().ToLowerInvariant()}.");
            if (status == PayRunStatus.Approved && run.Blockers > 0) return Api.Fail($"{run.Blockers} payslip(s) have time to review: fix the time entries and make the run again.");
            run.Status = status;
            var slips = s.Payslips.Where(p => p.PayRunId == run.Id).ToList();
            foreach (var p in slips)
            {
                p.Finalised = status == PayRunStatus.Finalised;
                if (p.Finalised) Repay(s, p);
            }
            if (status == PayRunStatus.Finalised) run.Totals = Sum(slips);
            return Api.Ok(run);
        }));
        api.MapGet("/payroll/{shopId}/emp201", (string shopId, int year, int month, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var runs = s.PayRuns.Where(r => r.Status is PayRunStatus.Finalised or PayRunStatus.Paid
                && DateOnly.Parse(r.PayDate) is var d && d.Year == year && d.Month == month).ToList();
            var slips = s.Payslips.Where(p => runs.Any(r => r.Id == p.PayRunId)).ToList();
            var sum = Sum(slips);
            var d201 = new Emp201Dto
            {
                Paye = sum.Paye, UifTotal = sum.UifEmployee + sum.UifEmployer, Sdl = sum.Sdl, Gross = sum.Gross,
                Employees = slips.Select(p => p.EmployeeId).Distinct().Count(), PayRunReferences = runs.Select(r => r.Reference).ToList(),
            };
            d201.TotalDue = d201.Paye + d201.UifTotal + d201.Sdl;
            return Api.Ok(d201);
        }));
        api.MapGet("/payroll/{shopId}/supplier-payouts", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(s.SupplierPayouts.ToList())));
        api.MapPost("/payroll/supplier-payouts", (SupplierPayoutRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            if (req.Lines.Any(l => l.Amount <= 0)) return Api.Fail("Every payment needs an amount above zero.");
            var batch = new SupplierPayoutBatchDto { Id = Guid.NewGuid().ToString("N") };
            foreach (var line in req.Lines)
            {
                if (s.Suppliers.FirstOrDefault(x => x.Id == line.SupplierId) is not { } supplier) return Api.NotFound("Supplier");
                if (string.IsNullOrWhiteSpace(supplier.BankAccountNo)) batch.Skipped.Add(supplier.Name);
                else batch.Lines.Add(line);
            }
            if (batch.Lines.Count == 0) return Api.Fail("None of those suppliers has bank details on file.");
            batch.Total = batch.Lines.Sum(l => l.Amount);
            s.SupplierPayouts.Add(batch);
            return Api.Ok(batch);
        }));
    }

    private const string ToReview = "Time to review";

    /// <summary>What payslips add up to, and how many they are.</summary>
    private static PayTotalsDto Sum(List<PayslipDto> slips) => new()
    {
        EmployeeCount = slips.Count, Gross = slips.Sum(p => p.Totals.Gross), TaxableIncome = slips.Sum(p => p.Totals.TaxableIncome),
        Paye = slips.Sum(p => p.Totals.Paye), UifEmployee = slips.Sum(p => p.Totals.UifEmployee), UifEmployer = slips.Sum(p => p.Totals.UifEmployer),
        Sdl = slips.Sum(p => p.Totals.Sdl), TotalDeductions = slips.Sum(p => p.Totals.TotalDeductions), Net = slips.Sum(p => p.Totals.Net),
        EmployerCost = slips.Sum(p => p.Totals.EmployerCost),
    };

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd");

    /// <summary>
    /// One person's pay for a period. Hours are the clocked time of the period's finished entries
    /// (less unpaid breaks): weekday time up to nine hours a day at the hourly rate, past that as
    /// overtime at one and a half times, Saturdays at the rate, Sundays and the shop's extra
    /// holidays at double. Approved paid leave starting in the period pays its days at the hours a
    /// day. Recurring earnings add to that basic pay (a percentage is of it); deductions come off
    /// gross (a percentage is of gross), those marked taxable before tax. Tax, social security and
    /// the levy follow the country's rules; each active loan takes its instalment, at most what is left.
    /// </summary>
    public static PayslipDto Payslip(ShopData s, StoredUser who, PayRunDto run, DateOnly start, DateOnly end)
    {
        var pay = who.Pay!;
        var settings = WorkforceRoutes.Settings(s);
        var rules = Countries.FirstOrDefault(c => c.Country.CountryCode == settings.CountryCode) ?? Countries[0];
        var slip = new PayslipDto
        {
            Id = Guid.NewGuid().ToString("N"), EmployeeId = who.Id, EmployeeNumber = who.EmployeeNumber ?? "", PayRunId = run.Id,
            PayRunReference = run.Reference, PeriodStart = run.PeriodStart, PeriodEnd = run.PeriodEnd, PayDate = run.PayDate,
            TaxYear = TaxYear(DateOnly.Parse(run.PayDate)), RuleSetVersion = rules.Country.RuleSetVersion,
        };
        if (!rules.Country.Verified)
            slip.Warnings.Add($"The {rules.Country.CountryName} rule pack {rules.Country.RuleSetVersion} is not certified: have a practitioner check these figures.");

        var entries = s.TimeEntries.Where(e => e.EmployeeId == who.Id && DateOnly.Parse(e.WorkDate) is var d && d >= start && d <= end).ToList();
        var review = entries.Count(e => e.ClockOut is null || e.Exceptions.Any(x => x.ResolvedAt is null));
        if (review > 0) slip.Warnings.Add($"{ToReview}: {review} time entr{(review == 1 ? "y" : "ies")} still open or flagged.");
        var h = slip.Hours;
        foreach (var day in entries.Where(e => e.ClockOut is not null).GroupBy(e => DateOnly.Parse(e.WorkDate)))
        {
            var minutes = day.Sum(e => Round((int)WorkforceRoutes.Worked(s, e).TotalMinutes, settings.Clocking.RoundToMinutes));
            h.DaysWorked++;
            if (settings.ExtraHolidays.Contains(Iso(day.Key))) h.PublicHoliday += minutes;
            else if (day.Key.DayOfWeek == DayOfWeek.Sunday) h.Sunday += minutes;
            else if (day.Key.DayOfWeek == DayOfWeek.Saturday) h.Saturday += minutes;
            else { h.Ordinary += Math.Min(minutes, OrdinaryMinutesPerDay); h.Overtime += Math.Max(0, minutes - OrdinaryMinutesPerDay); }
        }
        void Hours(string what, int minutes, decimal times)
        {
            if (minutes == 0) return;
            var hours = Math.Round(minutes / 60m, 2);
            var rate = pay.HourlyRate * times;
            slip.Lines.Add(new PayLineDto { Category = PayLineCategory.Earning, Description = what, Quantity = hours, Unit = "h", Rate = rate, Amount = Math.Round(hours * rate, 2) });
        }
        Hours("Ordinary hours", h.Ordinary, 1);
        Hours("Saturday hours", h.Saturday, 1);
        Hours("Overtime", h.Overtime, 1.5m);
        Hours("Sunday hours", h.Sunday, 2);
        Hours("Public holiday hours", h.PublicHoliday, 2);

        slip.Leave = WorkforceRoutes.Balances(s, who, start, end);
        h.PaidLeaveDays = slip.Leave.Sum(b => b.Taken);
        if (h.PaidLeaveDays > 0)
            slip.Lines.Add(new PayLineDto
            {
                Category = PayLineCategory.Earning, Description = "Paid leave", Quantity = h.PaidLeaveDays, Unit = "day(s)",
                Rate = pay.HoursPerDay * pay.HourlyRate, Amount = Math.Round(h.PaidLeaveDays * pay.HoursPerDay * pay.HourlyRate, 2),
            });

        var basic = slip.Lines.Sum(l => l.Amount);
        var taxable = basic;
        foreach (var item in pay.Earnings)
        {
            var amount = item.IsPercentOfGross ? Math.Round(basic * item.Amount / 100, 2) : item.Amount;
            slip.Lines.Add(new PayLineDto { Category = PayLineCategory.Earning, Description = item.Description, Amount = amount });
            if (item.Taxable) taxable += amount;
        }
        var t = slip.Totals;
        t.Gross = slip.Lines.Sum(l => l.Amount);
        var deductions = new List<PayLineDto>();
        foreach (var item in pay.Deductions)
        {
            var amount = item.IsPercentOfGross ? Math.Round(t.Gross * item.Amount / 100, 2) : item.Amount;
            deductions.Add(new PayLineDto { Category = PayLineCategory.Deduction, Description = item.Description, Amount = amount });
            if (item.Taxable) taxable -= amount;
        }
        t.TaxableIncome = Math.Max(0, taxable);
        var periods = run.Frequency switch { PayFrequency.Weekly => 52, PayFrequency.Fortnightly => 26, _ => 12 };
        t.Paye = Math.Round(Math.Max(0, t.TaxableIncome * periods - rules.TaxThreshold) * rules.TaxRate / periods, 2);
        t.UifEmployee = t.UifEmployer = Math.Round(t.Gross * rules.SocialSecurityRate, 2);
        t.Sdl = settings.SdlExempt ? 0 : Math.Round(t.Gross * rules.LevyRate, 2);
        slip.Lines.Add(new PayLineDto { Category = PayLineCategory.Deduction, Description = "PAYE", Amount = t.Paye });
        slip.Lines.Add(new PayLineDto { Category = PayLineCategory.Deduction, Description = rules.Country.SocialSecurityName ?? "Social security", Amount = t.UifEmployee });
        slip.Lines.AddRange(deductions);
        // Each active loan's instalment, at most what the pay leaves (the rest stays on the loan); the
        // loan's balance moves when the run is finalised (Repay), which cuts the line to what the loan then owes.
        foreach (var loan in ActiveLoans(s, who.Id))
        {
            var left = t.Gross - slip.Lines.Where(l => l.Category == PayLineCategory.Deduction).Sum(l => l.Amount);
            var instalment = Math.Min(Math.Max(0, left), Math.Min(loan.Balance, Math.Round(loan.Amount / loan.Instalments, 2)));
            if (instalment == 0) continue;
            var line = new PayLineDto { Category = PayLineCategory.Deduction, Description = LoanRepayment, Amount = instalment };
            slip.Lines.Add(line);
            s.LoanLines[line] = loan;
        }
        Net(slip);
        t.EmployerCost = t.Gross + t.UifEmployer + t.Sdl;
        slip.InputHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { entries, slip.Lines, slip.Leave }))));
        return slip;
    }

    private const string LoanRepayment = "Loan repayment";

    private static IEnumerable<LoanDto> ActiveLoans(ShopData s, string employeeId) =>
        s.Loans.Where(l => l.Employee.Id == employeeId && l.Status == LoanStatus.Active && l.Balance > 0);

    /// <summary>A payslip's total deductions and net pay, from its lines.</summary>
    private static void Net(PayslipDto slip)
    {
        slip.Totals.TotalDeductions = slip.Lines.Where(l => l.Category == PayLineCategory.Deduction).Sum(l => l.Amount);
        slip.Totals.Net = slip.Totals.Gross - slip.Totals.TotalDeductions;
    }

    /// <summary>Takes a finalised payslip's loan repayments off the loans they were made for, each cut to what its loan
    /// still owes (gone when it owes nothing, as when another run has settled it), so the payslip's net follows; the last one settles a loan.</summary>
    private static void Repay(ShopData s, PayslipDto slip)
    {
        foreach (var line in slip.Lines.Where(s.LoanLines.ContainsKey).ToList())
        {
            var loan = s.LoanLines[line];
            line.Amount = loan.Status == LoanStatus.Active ? Math.Min(line.Amount, loan.Balance) : 0;
            if (line.Amount == 0) { slip.Lines.Remove(line); continue; }
            loan.Balance -= line.Amount;
            if (loan.Balance == 0) loan.Status = LoanStatus.Settled;
        }
        Net(slip);
    }

    /// <summary>Minutes rounded down to the shop's step (0: the minute).</summary>
    private static int Round(int minutes, int step) => step > 0 ? minutes / step * step : minutes;

    /// <summary>The tax year a pay date falls in, March to February: "2026/27".</summary>
    private static string TaxYear(DateOnly payDate)
    {
        var y = payDate.Month >= 3 ? payDate.Year : payDate.Year - 1;
        return $"{y}/{(y + 1) % 100:00}";
    }
}
