using belvaTo.Admin.Shared.Features.Payroll.Dialogs;
using belvaTo.Admin.Shared.Features.Workforce.Dialogs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>
/// The admin's payroll jobs against the stand-in: pay runs from clocked hours, payslips, loans and
/// recurring pay items on them, the EMP201 figures and supplier payouts.
/// </summary>
[Collection("cloud")]
public sealed class PayrollTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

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

    private static DateTime Utc(DateOnly day, int hour) => DateTime.SpecifyKind(day.ToDateTime(new TimeOnly(hour, 0)), DateTimeKind.Local).ToUniversalTime();

    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click(), Wait);

    /// <summary>Opens the dialog's select labelled <paramref name="label"/> and picks <paramref name="item"/>.</summary>
    private static void Pick(IRenderedComponent<AdminRoot> cut, string label, string item)
    {
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog .mud-select").First(c => c.QuerySelector("label")?.TextContent.Trim() == label)
            .QuerySelector(".mud-input-control-input-container, .mud-input")!.MouseDown(), Wait);
        Click(cut, ".mud-popover-open .mud-list-item", item);
    }

    [Fact]
    public async Task A_pay_run_is_made_from_the_weeks_hours_and_its_payslip_shows_the_pay()
    {
        var app = await cloud.AdminSignedInAsync();
        var sipho = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-1"))).Single(e => e.DisplayName == "Sipho Dlamini");
        var week = await Call<PeriodSuggestionDto, IPayrollApi>(app, api => api.SuggestAsync("shop-1", PayFrequency.Weekly));
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart, 8, 17);
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart.AddDays(5), 8, 12);
        await WorkAsync(app, "shop-1", sipho.Id, week.PeriodStart.AddDays(6), 8, 10);

        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll");
        Click(cut, "button", "New pay run");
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
            lock (cloud.Store.Gate) slip = cloud.Store.Shops["shop-1"].Payslips.Single(p => p.EmployeeId == sipho.Id && p.PeriodStart == week.PeriodStart.ToString("yyyy-MM-dd"));
        }, Wait);
        // 9 weekday hours at R32, 4 on Saturday at R32 and 2 on Sunday at double: R544; UIF takes 1 %.
        Assert.Equal((544m, 538.56m), (slip.Totals.Gross, slip.Totals.Net));
        // The new run opens its own page, which the first commit only links to; the list shows it.
        var nav = ctx.Services.GetRequiredService<NavigationManager>();
        cut.WaitForAssertion(() => Assert.EndsWith("/admin/payroll/" + slip.PayRunId, nav.Uri), Wait);
        await cut.InvokeAsync(() => nav.NavigateTo("/admin/payroll"));
        cut.WaitForAssertion(() => Assert.Contains("R538.56", cut.FindAll("tr").Single(r => r.TextContent.Contains(slip.PayRunReference)).TextContent), Wait);
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<PayslipDialog>("Payslip",
            new DialogParameters<PayslipDialog> { { x => x.Slip, slip } }));
        cut.WaitForAssertion(() =>
        {
            var text = cut.Find(".mud-dialog").TextContent;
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
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        IDialogReference given = null!;
        await cut.InvokeAsync(async () => given = await ctx.Services.GetRequiredService<IDialogService>().ShowAsync<LoanDialog>("Loan",
            new DialogParameters<LoanDialog> { { x => x.Employee, lerato } }));
        cut.WaitForAssertion(() => cut.FindAll(".mud-dialog .mud-input-control").First(c => c.TextContent.Contains("Amount")).QuerySelector("input")!.Change("300"), Wait);
        Pick(cut, "Repay over", "3 pay runs");
        Click(cut, ".mud-dialog button", "Give loan");
        var loan = (LoanDto)(await given.Result.WaitAsync(Wait))!.Data!;
        Assert.Equal((300m, LoanStatus.Active), (loan.Balance, loan.Status));

        var month = await Call<PeriodSuggestionDto, IPayrollApi>(app, api => api.SuggestAsync("shop-1", PayFrequency.Monthly));
        var run = await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-1", PayFrequency.Monthly,
            month.PeriodStart, month.PeriodEnd, month.PayDate, [lerato.Id], null)));
        PayslipDto slip;
        lock (cloud.Store.Gate)
        {
            slip = cloud.Store.Shops["shop-1"].Payslips.Single(p => p.PayRunId == run.Id);
            Assert.Equal(200m, cloud.Store.Shops["shop-1"].Loans.Single(l => l.Id == loan.Id).Balance);
        }
        Assert.Equal(100m, slip.Lines.Single(l => l.Description == "Loan repayment").Amount);
        Assert.Equal(500m, slip.Lines.Single(l => l.Description == "Travel allowance").Amount);
        Assert.Equal(Math.Round(slip.Totals.Gross * 0.075m, 2), slip.Lines.Single(l => l.Description == "Pension fund").Amount);
    }

    [Fact]
    public async Task The_emp201_adds_up_the_months_finalised_runs()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var thabo = (await Call<List<EmployeeDto>, IWorkforceApi>(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Thabo Nkosi");
        var today = DateOnly.FromDateTime(DateTime.Today);
        var monday = today.AddDays(-63 - ((int)today.DayOfWeek + 6) % 7);
        // Ten hours on a weekday: nine at R28 and one of overtime at R42.
        await WorkAsync(app, "shop-3", thabo.Id, monday, 7, 17);
        var run = await Call<PayRunDto, IPayrollApi>(app, api => api.CreateRunAsync(new CreatePayRunRequest("shop-3", PayFrequency.Weekly,
            monday, monday.AddDays(6), today, [thabo.Id], null)));
        Assert.Equal(294m, run.Totals.Gross);
        // Finalising happens on the run's own page, which the first commit only links to.
        lock (cloud.Store.Gate) cloud.Store.Shops["shop-3"].PayRuns.Single(r => r.Id == run.Id).Status = PayRunStatus.Finalised;

        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/payroll/emp201");
        cut.WaitForAssertion(() =>
        {
            var text = cut.Markup;
            Assert.Contains("R5.88", text);
            Assert.Contains("R2.94", text);
            Assert.Contains("R8.82", text);
            Assert.Contains($"1 employee(s) paid · gross remuneration R294.00 · from {run.Reference}", text);
        }, Wait);
    }

    [Fact]
    public async Task A_supplier_payout_batch_skips_suppliers_without_bank_details()
    {
        var app = await cloud.AdminSignedInAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var farm = await Call<SupplierDto, ISupplierApi>(app, api => api.CreateAsync(new CreateSupplierRequest("shop-1", "Farm " + tag, null, null, null, null,
            null, null, null, 30, 7, 0, "FNB", "62000000001", "250655", null)));
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        IDialogReference made = null!;
        await cut.InvokeAsync(async () => made = await ctx.Services.GetRequiredService<IDialogService>().ShowAsync<SupplierPayoutDialog>("Payouts"));
        void Pay(string supplier, string amount)
        {
            AngleSharp.Dom.IElement Row() => cut.FindAll(".mud-dialog .d-flex.flex-wrap.mb-2").Single(r => r.TextContent.Contains(supplier));
            cut.WaitForAssertion(() => Row().QuerySelector("input[type=checkbox]")!.Change(true), Wait);
            cut.WaitForAssertion(() => Row().QuerySelectorAll("input").First(i => i.Closest(".mud-input-control")?.TextContent.Contains("Amount") == true).Change(amount), Wait);
        }
        Pay("Metro Wholesalers", "120");
        Pay(farm.Name, "450.50");
        cut.WaitForAssertion(() => Assert.Contains("Total: R570.50", cut.Find(".mud-dialog").TextContent), Wait);
        Click(cut, ".mud-dialog button", "Create batch");
        var batch = (SupplierPayoutBatchDto)(await made.Result.WaitAsync(Wait))!.Data!;
        Assert.Equal((450.50m, farm.Id), (batch.Total, batch.Lines.Single().SupplierId));
        Assert.Equal(["Metro Wholesalers"], batch.Skipped);
    }
}
