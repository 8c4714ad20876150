/*
 * Works the admin's payroll through the rendered admin app and the workforce, payroll, supplier
 * and auth APIs. Hours go in as manual time entries, runs are made from a suggested or chosen
 * period, then approved and finalised. Payslips, loans and run totals are read from the shared
 * store under its gate. Loan balances move only when a run is finalised, so several tests create
 * runs first and finalise them later. Tests that write runs use periods weeks or months back, each
 * at a different offset, so their periods stay apart.
 */
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Sync;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>
/// The admin's payroll jobs against the stand-in: pay runs from clocked hours, payslips, loans and
/// recurring pay items on them, the EMP201 figures and supplier payouts.
/// </summary>
[Collection("cloud")]
public sealed class PayrollTests(CloudFixture cloud)
{
    /// <summary>
    /// Renders and service calls finish asynchronously, so every UI wait allows up to 15 seconds.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Resolves the API from a new scope, fails the test with the response message unless it
    /// succeeded, and returns the data.
    /// </summary>
    private static async Task<T> Call<T, TApi>(MauiApp app, Func<TApi, Task<ApiResponse<T>>> call) where TApi : notnull
    {
        using var scope = app.Services.CreateScope();
        var res = await call(scope.ServiceProvider.GetRequiredService<TApi>());
        Assert.True(res.Success, res.Message);
        return res.Data!;
    }

    /// <summary>A manager's time entry for <paramref name="employeeId"/> on the shop's clock, <paramref name="from"/> to <paramref name="to"/> hours.</summary>
    private static Task<TimeEntryDto> WorkAsync(MauiApp app, string shopId, string employeeId, DateOnly day, int from, int to) =>
        Call<TimeEntryDto, IWorkforceApi>(app, api => api.AddManualEntryAsync(new ManualEntryRequest(shopId, employeeId,
            Utc(day, from), Utc(day, to), null, null, "Paper time sheet", null)));

    /// <summary>
    /// Builds the hour as local wall-clock time on that day, then converts it to UTC, so entries
    /// fall on the intended local day.
    /// </summary>
    private static DateTime Utc(DateOnly day, int hour) => DateTime.SpecifyKind(day.ToDateTime(new TimeOnly(hour, 0)), DateTimeKind.Local).ToUniversalTime();

    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click(), Wait);

    /// <summary>Opens the dialog's select labelled <paramref name="label"/> and picks <paramref name="item"/>.</summary>
    internal static void Pick(IRenderedComponent<AdminRoot> cut, string label, string item)
    {
        // A select opens on mouse-down on its input area, not on click; it is found by its label
        // inside the dialog.
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog .mud-select").First(c => c.QuerySelector("label")?.TextContent.Trim() == label)
            .QuerySelector(".mud-input-control-input-container, .mud-input")!.MouseDown(), Wait);
        // The options open in a popover, and the option is picked by the start of its text.
        Click(cut, ".mud-popover-open .mud-list-item", item);
    }

    [Fact]
    public async Task A_pay_run_is_made_from_the_weeks_hours_and_its_payslip_shows_the_pay()
    {
        var app = await cloud.AdminSignedInAsync();
        // The week is the service's suggested weekly period; the three entries fall on its first
        // day and on the days five and six after it.
        var sipho = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-1"))).Single(e => e.DisplayName == "Sipho Dlamini");
        var week = await Call<PeriodSuggestionDto, IPayrollApi>(app, api => api.SuggestAsync("shop-1", PayFrequency.Weekly));
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart, 8, 17);
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart.AddDays(5), 8, 12);
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart.AddDays(6), 8, 10);

        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll");
        Click(cut, "button", "New pay run");
        // The dialog picks its own frequency once the staff have loaded: wait for that before choosing another.
        cut.WaitForAssertion(() => Assert.Contains("employee(s) paid", cut.Find(".mud-dialog").TextContent), Wait);
        // Nobody is paid fortnightly: the run is refused and says why.
        Pick(cut, "Who gets paid", "Fortnightly-paid staff");
        cut.WaitForAssertion(() => Assert.Contains("0 employee(s) paid fortnightly", cut.Find(".mud-dialog").TextContent), Wait);
        Click(cut, ".mud-dialog button", "Create & calculate");
        cut.WaitForAssertion(() => Assert.Contains("Nobody here is paid fortnightly.", cut.Find(".mud-dialog .mud-alert").TextContent), Wait);
        Pick(cut, "Who gets paid", "Weekly-paid staff");
        cut.WaitForAssertion(() => Assert.Contains("1 employee(s) paid weekly", cut.Find(".mud-dialog").TextContent), Wait);
        Click(cut, ".mud-dialog button", "Create & calculate");

        PayslipDto slip = null!;
        cut.WaitForAssertion(() =>
        {
            // The payslip is found by employee and period start, stored as a yyyy-MM-dd string,
            // and waited for because creating the run happens after the click.
            lock (cloud.Store.Gate) slip = cloud.Store.Shops["shop-1"].Payslips.Single(p => p.EmployeeId == sipho.Id && p.PeriodStart == week.PeriodStart.ToString("yyyy-MM-dd"));
        }, Wait);
        // 9 weekday hours at R32, 4 on Saturday at R32 and 2 on Sunday at double: R544; UIF takes 1 %.
        Assert.Equal((544m, 538.56m), (slip.Totals.Gross, slip.Totals.Net));
        // The new run opens its own page, where a payslip's row opens the payslip.
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        // Creating the run navigates to the run's page, whose address ends with the run id.
        cut.WaitForAssertion(() => Assert.EndsWith("/admin/payroll/" + slip.PayRunId, nav.Uri), Wait);
        Click(cut, "tbody tr", "Sipho Dlamini");
        cut.WaitForAssertion(() =>
        {
            var text = cut.Find(".mud-dialog").TextContent;
            // TextContent runs the cells together, so each line is checked as description,
            // quantity × rate and amount with no spaces between.
            Assert.Contains("Ordinary hours9 h × 32.00R288.00", text);
            Assert.Contains("Sunday hours2 h × 64.00R128.00", text);
            Assert.Contains("Net payR538.56", text);
        }, Wait);
    }

    [Fact]
    public async Task A_loan_and_the_recurring_items_come_off_the_next_runs_payslip()
    {
        var app = await cloud.AdminSignedInAsync();
        var lerato = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-1"))).Single(e => e.DisplayName == "Lerato Khumalo");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/leave");
        // On the leave page, the row naming the employee that has Adjust buttons also has a Loan
        // button, which opens the loan dialog.
        cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("Lerato Khumalo") && r.TextContent.Contains("Adjust"))
            .QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Loan").Click(), Wait);
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog .mud-input-control").First(c => c.TextContent.Contains("Amount")).QuerySelector("input")!.Change("300"), Wait);
        // R300 repaid over 3 runs makes R100 an instalment.
        Pick(cut, "Repay over", "3 pay runs");
        Click(cut, ".mud-dialog button", "Give loan");
        // The latest row for the employee shows the new R300 loan.
        cut.WaitForAssertion(() => Assert.Contains("R300.00", cut.FindAll("tr").Last(r => r.TextContent.Contains("Lerato Khumalo")).TextContent), Wait);
        LoanDto loan;
        lock (cloud.Store.Gate) loan = cloud.Store.Shops["shop-1"].Loans.Last(l => l.Employee.Id == lerato.Id);
        Assert.Equal((300m, LoanStatus.Active), (loan.Balance, loan.Status));

        var month = await Call<PeriodSuggestionDto, IPayrollApi>(app, api => api.SuggestAsync("shop-1", PayFrequency.Monthly));
        // A monthly run for the suggested month, made for this one employee only.
        var run = await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-1", PayFrequency.Monthly,
            month.PeriodStart, month.PeriodEnd, month.PayDate, [lerato.Id], null)));
        PayslipDto slip;
        lock (cloud.Store.Gate)
        {
            slip = cloud.Store.Shops["shop-1"].Payslips.Single(p => p.PayRunId == run.Id);
            // The loan's balance moves when the run is finalised.
            Assert.Equal(300m, cloud.Store.Shops["shop-1"].Loans.Single(l => l.Id == loan.Id).Balance);
        }
        // The loan instalment is the R300 split over 3 runs; the travel allowance and pension
        // lines come from the employee's recurring items, with pension at 7.5 % of gross, rounded
        // to cents.
        Assert.Equal(100m, slip.Lines.Single(l => l.Description == "Loan repayment").Amount);
        Assert.Equal(500m, slip.Lines.Single(l => l.Description == "Travel allowance").Amount);
        Assert.Equal(Math.Round(slip.Totals.Gross * 0.075m, 2), slip.Lines.Single(l => l.Description == "Pension fund").Amount);
    }

    [Fact]
    public async Task The_emp201_adds_up_the_months_finalised_runs()
    {
        // Signs in to the other shop's owner, whose employees and rates differ from shop-1's.
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var thabo = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Thabo Nkosi");
        var today = DateOnly.FromDateTime(DateTime.Today);
        // (DayOfWeek + 6) % 7 counts days since Monday, so this is the Monday nine weeks before
        // this week's Monday; on a Wednesday it is 2, going back 65 days.
        var monday = today.AddDays(-63 - ((int)today.DayOfWeek + 6) % 7);
        // Ten hours on a weekday: nine at R28 and one of overtime at R42.
        await WorkAsync(app, "shop-3", thabo.Id, monday, 7, 17);
        // The pay date is today, so the run counts in this month's EMP201.
        var run = await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-3", PayFrequency.Weekly,
            monday, monday.AddDays(6), today, [thabo.Id], null)));
        // 9 × R28 = R252 plus R42 overtime gives R294.
        Assert.Equal(294m, run.Totals.Gross);
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll/" + run.Id);
        // Approve comes before Finalise; Finalise is only clicked once approval has rendered its
        // button.
        Click(cut, "button", "Approve");
        Click(cut, "button", "Finalise");
        cut.WaitForAssertion(() => Assert.Contains("Finalised — pay staff", cut.Markup), Wait);
        // Its payslips say so without a reload.
        Click(cut, "tbody tr", "Thabo Nkosi");
        cut.WaitForAssertion(() => Assert.Contains("· finalised", cut.Find(".mud-dialog").TextContent), Wait);
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/payroll/emp201"));
        cut.WaitForAssertion(() =>
        {
            var text = cut.Markup;
            // R2.94 is 1 % of the R294 gross, R5.88 is 2 % and R8.82 their sum.
            Assert.Contains("R5.88", text);
            Assert.Contains("R2.94", text);
            Assert.Contains("R8.82", text);
            Assert.Contains($"1 employee(s) paid · gross remuneration R294.00 · from {run.Reference}", text);
        }, Wait);
    }

    [Fact]
    public async Task A_loan_instalment_takes_at_most_what_the_pay_leaves_and_the_rest_stays_on_the_loan()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var ayanda = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Ayanda Zungu");
        // A R1000 loan in a single instalment, far more than two hours' pay can cover.
        var loan = await Call<LoanDto, IWorkforceApi>(app, api => api.CreateLoanAsync(new LoanRequestBody(ayanda.Id, 1000, 1, "Advance")));
        // Twenty weeks back, clear of the other tests' weeks.
        var monday = DateOnly.FromDateTime(DateTime.Today).AddDays(-140 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        await WorkAsync(app, "shop-3", ayanda.Id, monday, 8, 10);
        var run = await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-3", PayFrequency.Weekly,
            monday, monday.AddDays(6), monday.AddDays(6), [ayanda.Id], null)));
        // Approved must come before Finalised; the loan is taken only at finalising.
        foreach (var step in new[] { PayRunStatus.Approved, PayRunStatus.Finalised }) await Call<PayRunDto, IPayrollApi>(app, api => api.SetRunStatusAsync(run.Id, step));
        lock (cloud.Store.Gate)
        {
            var slip = cloud.Store.Shops["shop-3"].Payslips.Single(p => p.PayRunId == run.Id);
            var taken = slip.Lines.Single(l => l.Description == "Loan repayment").Amount;
            // Net pay ends at zero: the instalment takes all that is left after PAYE and employee
            // UIF.
            Assert.Equal((0m, slip.Totals.Gross - slip.Totals.Paye - slip.Totals.UifEmployee), (slip.Totals.Net, taken));
            var left = cloud.Store.Shops["shop-3"].Loans.Single(l => l.Id == loan.Id);
            // What the instalment could not take stays owed, so the loan remains active.
            Assert.Equal((1000 - taken, LoanStatus.Active), (left.Balance, left.Status));
        }
    }

    [Fact]
    public async Task A_run_refused_for_a_flagged_entry_and_made_again_takes_the_loan_instalment_once_when_finalised()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var thabo = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Thabo Nkosi");
        // R100 over 2 runs makes R50 an instalment.
        var loan = await Call<LoanDto, IWorkforceApi>(app, api => api.CreateLoanAsync(new LoanRequestBody(thabo.Id, 100, 2, "Advance")));
        var monday = DateOnly.FromDateTime(DateTime.Today).AddDays(-210 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        // Fourteen hours, past the long-shift limit: the entry is flagged.
        var entry = await WorkAsync(app, "shop-3", thabo.Id, monday, 5, 19);
        // Makes the same weekly run each time it is called, so the second run replaces the first
        // for the same period and employee.
        Task<PayRunDto> Run() => Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-3", PayFrequency.Weekly,
            monday, monday.AddDays(6), monday.AddDays(6), [thabo.Id], null)));
        var first = await Run();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll/" + first.Id);
        Click(cut, "button", "Approve");
        // Approval is refused while the flagged entry stands, and the page says what to do.
        cut.WaitForAssertion(() => Assert.Contains("fix the time entries and make the run again", cut.Markup), Wait);
        // Leaves the times as they are and adds an explanation, which clears the flag so the next
        // run can be approved.
        await Call<TimeEntryDto, IWorkforceApi>(app, api => api.EditEntryAsync(entry.Id, new EditEntryRequest(null, entry.ClockOut, null, null, "Double shift agreed")));
        var again = await Run();
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/payroll/" + again.Id));
        cut.WaitForAssertion(() => Assert.Contains("Pay run " + again.Reference, cut.Markup), Wait);
        Click(cut, "button", "Approve");
        Click(cut, "button", "Finalise");
        cut.WaitForAssertion(() => Assert.Contains("Finalised — pay staff", cut.Markup), Wait);
        lock (cloud.Store.Gate)
        {
            var left = cloud.Store.Shops["shop-3"].Loans.Single(l => l.Id == loan.Id);
            // Only the second run was finalised, so one R50 instalment was taken and R50 is still
            // owed.
            Assert.Equal((50m, LoanStatus.Active), (left.Balance, left.Status));
        }
    }

    [Fact]
    public async Task A_loan_settled_by_one_run_takes_nothing_from_a_run_made_before_it_was_finalised()
    {
        var app = await cloud.AdminSignedInAsync();
        var sipho = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-1"))).Single(e => e.DisplayName == "Sipho Dlamini");
        // A R60 loan in one instalment.
        var loan = await Call<LoanDto, IWorkforceApi>(app, api => api.CreateLoanAsync(new LoanRequestBody(sipho.Id, 60, 1, "Advance")));
        var monday = DateOnly.FromDateTime(DateTime.Today).AddDays(-280 - ((int)DateTime.Today.DayOfWeek + 6) % 7);
        var runs = new List<PayRunDto>();
        // Two weeks three weeks apart, with the same hours; both runs are made before either is
        // finalised, so both payslips start out with the instalment.
        foreach (var week in new[] { monday, monday.AddDays(21) })
        {
            await WorkAsync(app, "shop-1", sipho.Id, week, 8, 17);
            runs.Add(await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-1", PayFrequency.Weekly,
                week, week.AddDays(6), week.AddDays(6), [sipho.Id], null))));
        }
        // Finalised in order: the first run settles the loan, and finalising the second
        // recalculates it without the instalment.
        foreach (var run in runs)
            foreach (var step in new[] { PayRunStatus.Approved, PayRunStatus.Finalised }) await Call<PayRunDto, IPayrollApi>(app, api => api.SetRunStatusAsync(run.Id, step));
        lock (cloud.Store.Gate)
        {
            var shop = cloud.Store.Shops["shop-1"];
            var slips = runs.Select(r => shop.Payslips.Single(p => p.PayRunId == r.Id)).ToList();
            // The same hours both weeks: the second payslip keeps the R60 the settled loan no longer owes, and its run's totals follow.
            Assert.Equal([60m, 0m], slips.Select(p => p.Lines.Where(l => l.Description == "Loan repayment").Sum(l => l.Amount)));
            Assert.Equal((slips[0].Totals.Net + 60, slips[1].Totals.Net), (slips[1].Totals.Net, shop.PayRuns.Single(r => r.Id == runs[1].Id).Totals.Net));
            var left = shop.Loans.Single(l => l.Id == loan.Id);
            Assert.Equal((0m, LoanStatus.Settled), (left.Balance, left.Status));
        }
    }

    [Fact]
    public async Task The_emp201_button_is_there_right_after_signing_out_and_in()
    {
        var app = await cloud.AdminSignedInAsync();
        // Signs out through the auth service in its own scope, leaving the app at the login form.
        using (var scope = app.Services.CreateScope()) await scope.ServiceProvider.GetRequiredService<IAuthService>().LogoutAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = ctx.Render<AdminRoot>();
        // Signs in through the rendered form and waits for the dashboard before going to payroll.
        cut.WaitForElement("#login-user", Wait).Change("owner");
        cut.Find("#login-password").Change("owner-pass");
        cut.Find("form").Submit();
        cut.WaitForAssertion(() => Assert.Contains("Revenue today", cut.Markup), Wait);
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/payroll"));
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == "EMP201"), Wait);
    }

    [Fact]
    public async Task The_emp201_button_is_there_when_the_app_starts_again()
    {
        var app = await cloud.AdminSignedInAsync();
        using (var scope = app.Services.CreateScope())
        {
            // What the background sync does once signed in: load the shop's locale and keep it.
            var locale = await Call<ShopLocaleDto, IAuthApi>(app, api => api.GetLocaleAsync());
            await scope.ServiceProvider.GetRequiredService<ISyncBootstrapper>().PublishLocaleAsync(locale);
        }
        // A new start: nothing in memory, the device still holds the session saved at sign-in.
        app.Services.GetRequiredService<UserSession>().Clear();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll");
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("button"), b => b.TextContent.Trim() == "EMP201"), Wait);
    }

    [Fact]
    public async Task A_supplier_payout_batch_skips_suppliers_without_bank_details()
    {
        var app = await cloud.AdminSignedInAsync();
        // Six characters of a new Guid keep the supplier's name unique between runs.
        var tag = Guid.NewGuid().ToString("N")[..6];
        // The new supplier is created with bank details; the seeded supplier ticked alongside it
        // has none.
        var farm = await Call<SupplierDto, ISupplierApi>(app, api => api.CreateAsync(new CreateSupplierRequest("shop-1", "Farm " + tag, null, null, null, null,
            null, null, null, 30, 7, 0, "FNB", "62000000001", "250655", null)));
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll");
        Click(cut, "button", "Payouts");
        Click(cut, "button", "New payout");
        void Pay(string supplier, string amount)
        {
            // Finds the supplier's row in the dialog each time, since renders replace the
            // elements; the checkbox is ticked and then that row's Amount input is filled.
            AngleSharp.Dom.IElement Row() => cut.FindAll(".mud-dialog .d-flex.flex-wrap.mb-2").Single(r => r.TextContent.Contains(supplier));
            cut.WaitForAssertion(() => Row().QuerySelector("input[type=checkbox]")!.Change(true), Wait);
            cut.WaitForAssertion(() => Row().QuerySelectorAll("input").First(i => i.Closest(".mud-input-control")?.TextContent.Contains("Amount") == true).Change(amount), Wait);
        }
        Pay("Metro Wholesalers", "120");
        Pay(farm.Name, "450.50");
        // The dialog's total, R570.50, is R120 plus R450.50, counting both ticked suppliers.
        cut.WaitForAssertion(() => Assert.Contains("Total: R570.50", cut.Find(".mud-dialog").TextContent), Wait);
        Click(cut, ".mud-dialog button", "Create batch");
        cut.WaitForAssertion(() =>
        {
            var row = cut.FindAll("tbody tr").Single(r => r.TextContent.Contains(farm.Name));
            // The batch row holds only the new supplier's R450.50, and the supplier without bank
            // details is listed in a cell of its own.
            Assert.Equal([$"{farm.Name} R450.50", "Metro Wholesalers", "R450.50"], row.QuerySelectorAll("td").Select(c => c.TextContent.Trim()));
        }, Wait);
    }

    [Fact]
    public async Task A_recurring_earning_set_on_a_team_member_is_kept_for_their_pay()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/team");
        Click(cut, "tbody tr", "Ayanda Zungu");
        Click(cut, "button", "Add earning");
        // Takes the last input with that label, the row just added by Add earning.
        AngleSharp.Dom.IElement Input(string label) => cut.FindAll(".mud-input-control").Last(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input")!;
        cut.WaitForAssertion(() => Input("Description").Change("Night shift allowance"), Wait);
        cut.WaitForAssertion(() => Input("Amount (R)").Change("150"), Wait);
        Click(cut, "button", "Save pay");
        cut.WaitForAssertion(() => Assert.Contains("Pay saved", cut.Markup), Wait);
        lock (cloud.Store.Gate)
        {
            var item = cloud.Store.Users.Single(u => u.FullName == "Ayanda Zungu").Pay!.Earnings.Single();
            // Exactly one earning is stored on the member's pay, and it is taxable though the form
            // never set that.
            Assert.Equal(("Night shift allowance", 150m, true), (item.Description, item.Amount, item.Taxable));
        }
    }
}
