using belvaTo.Admin.Shared.Features.CashDrawer.Components;
using belvaTo.Admin.Shared.Features.Expenses.Dialogs;
using belvaTo.Admin.Shared.Features.Shifts.Components;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's money jobs against the stand-in: a till's drawer, the cash flow forecast, expenses with their slip, shifts.</summary>
[Collection("cloud")]
public sealed class CashAndShiftTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A missing element or a failed assertion inside the step is retried until Wait runs out.
    /// </summary>
    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    /// <summary>
    /// The match is on the start of the trimmed text, so "Record" also finds a button labelled
    /// "Record" followed by an amount.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<AdminRoot> cut, string text) =>
        cut.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text));

    /// <summary>
    /// Reads the for attribute of the first label whose text starts with the given words and
    /// selects the element with that id; a label without a for attribute yields no match, and Act
    /// then retries the step.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label) =>
        cut.Find("#" + cut.FindAll("label").First(l => l.TextContent.Trim().StartsWith(label)).GetAttribute("for"));

    /// <summary>
    /// Scoped services get a fresh instance for this one call, and the scope is disposed only after
    /// the awaited task completes.
    /// </summary>
    private static async Task<T> ScopedAsync<T>(MauiApp app, Func<IServiceProvider, Task<T>> call)
    {
        using var scope = app.Services.CreateScope();
        return await call(scope.ServiceProvider);
    }

    [Fact]
    public async Task A_pay_out_needs_a_reason_and_a_safe_drop_and_the_close_show_in_the_drawers_cash()
    {
        var till = await cloud.TillSignedInAsync();
        var session = till.Services.GetRequiredService<UserSession>();
        // The drawer opens with a float of 100, which the later expected balance is counted from.
        var (drawer, error) = await ScopedAsync(till, sp => sp.GetRequiredService<ICashDrawerService>().OpenAsync(
            new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, "REG-05", null, 100m, null, [], 100m)));
        Assert.Null(error);

        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();
        // Opens the movement dialog for the drawer, picks the kind, and enters the amount. It then
        // checks that Add stays disabled until a reason is given, submits, and waits for a result
        // that is not cancelled.
        async Task MoveAsync(string kind, string amount, string reason)
        {
            IDialogReference moved = null!;
            await cut.InvokeAsync(async () => moved = await dialogs.ShowAsync<CashMovementDialog>("Cash movement",
                new DialogParameters<CashMovementDialog> { { x => x.DrawerId, drawer!.Id } }));
            Act(cut, () => cut.FindAll(".mud-dialog .mud-radio").First(r => r.TextContent.Contains(kind)).QuerySelector("input")!.Click());
            Act(cut, () => Field(cut, "Amount").Change(amount));
            Act(cut, () => Assert.True(Button(cut, "Add movement").HasAttribute("disabled")));
            Act(cut, () => Field(cut, "Reason").Change(reason));
            Act(cut, () => Button(cut, "Add movement").Click());
            Assert.False((await moved.Result.WaitAsync(Wait))!.Canceled);
        }
        await MoveAsync("Cash out", "30", "Paid the bread supplier");
        await MoveAsync("Safe drop", "20", "Afternoon drop");

        var open = (await ScopedAsync(app, sp => sp.GetRequiredService<ICashDrawerService>().GetOpenByShopAsync("shop-1"))).Single(d => d.Id == drawer!.Id);
        // 100 float minus 30 cash out minus 20 safe drop gives 50, so a safe drop takes cash out
        // of the drawer just as a pay-out does.
        Assert.Equal(50m, open.ExpectedBalance);
        IDialogReference closed = null!;
        await cut.InvokeAsync(async () => closed = await dialogs.ShowAsync<CloseDrawerDialog>("Close drawer",
            new DialogParameters<CloseDrawerDialog> { { x => x.Drawer, open } }));
        Act(cut, () => Field(cut, "Actual cash in drawer").Change("45"));
        // Counting 45 against the expected 50 gives a variance of −5, shown in the dialog before
        // the drawer is closed.
        Act(cut, () => Assert.Contains("Variance: " + Money.F(-5m, 2), cut.Find(".mud-dialog").TextContent));
        Act(cut, () => Button(cut, "Close drawer").Click());
        // The dialog's result data is the closed drawer, so its status and counted balance are
        // checked without another read.
        var result = (CashDrawerDto)(await closed.Result.WaitAsync(Wait))!.Data!;
        Assert.Equal(("Closed", 45m), (result.Status, result.ClosingBalance));
    }

    [Fact]
    public async Task Saved_costs_give_a_30_day_forecast_from_todays_cash()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/cashflow");
        await using var _ = ctx;
        Act(cut, () => Field(cut, "Cash you have today").Change("5000"));
        Act(cut, () => Field(cut, "Rent (per month)").Change("3000"));
        Act(cut, () => Button(cut, "Save and update forecast").Click());
        Act(cut, () => Assert.Contains("Costs saved — updating the forecast", cut.Markup));
        // The forecast table has one row per day, 30 in all.
        Act(cut, () => Assert.Equal(30, cut.FindAll("tbody tr").Count));

        var shop = cloud.Store.Shops["shop-1"];
        Assert.Equal(3000m, shop.FixedCosts!.RentMonthly);
        // The stub's own forecast is computed from the saved shop, so the page's closing figure
        // can be compared against the same calculation.
        var forecast = belvaTo.Stubs.CloudApi.CashFlowRoutes.Forecast(shop);
        Assert.Equal(30, forecast.Days.Count);
        // The opening balance is the entered 5000, and the first day's expected 100 equals the
        // 3000 monthly rent divided by 30.
        Assert.Equal((5000m, 100m), (forecast.OpeningBalance, forecast.Days[0].ProjectedCosts));
        Act(cut, () => Assert.Contains(Money.F0(forecast.ProjectedClosingBalance), cut.Find(".ix-metrics").TextContent));
    }

    [Fact]
    public async Task An_expense_is_filled_from_its_slip_needs_an_amount_and_lowers_the_cash_flow()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        // The balance is read before the expense is recorded, so the check after it can require a
        // drop of exactly the expense's amount.
        var opening = (await ScopedAsync(app, sp => sp.GetRequiredService<belvaTo.Shared.Infrastructure.Api.ICashFlowApi>().GetAsync("shop-1"))).Data!.OpeningBalance;
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();
        IDialogReference recorded = null!;
        await cut.InvokeAsync(async () => recorded = await dialogs.ShowAsync<RecordExpenseDialog>("Record an expense"));
        Act(cut, () => Field(cut, "What was it for?").Input("Electricity for March"));
        // With a description but no amount yet, Record stays disabled.
        Act(cut, () => Assert.True(Button(cut, "Record").HasAttribute("disabled")));

        var slip = await File.ReadAllBytesAsync(Path.Combine(AppContext.BaseDirectory, "Admin", "slip.jpg"));
        // The upload waits for the slip to be read, so it runs outside the render-time retries, once the picker is there.
        cut.WaitForState(() => cut.FindComponents<InputFile>().Count == 1, Wait);
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(slip, "slip.jpg", contentType: "image/jpeg"));
        // Reading the slip fills the form, shows the photo as an inline JPEG data URL, and puts
        // the amount found on it, 850, into the Record button's label.
        Act(cut, () => Assert.Contains("Read from the slip", cut.Markup));
        Act(cut, () => Assert.Contains("src=\"data:image/jpeg;base64,", cut.Markup));
        Act(cut, () => Button(cut, "Record " + Money.F(850m, 2)).Click());
        Assert.False((await recorded.Result.WaitAsync(Wait))!.Canceled);

        // The last expense in the shop holds the typed description, while the amount, vendor and
        // date come from the slip; a photo id shows that the image was stored with it.
        var expense = cloud.Store.Shops["shop-1"].Expenses.Last();
        Assert.Equal(("Electricity for March", 850m, "SPARK ELECTRICAL SUPPLIES", new DateTime(2025, 3, 14)),
            (expense.Description, expense.Amount, expense.VendorName, expense.ExpenseDate));
        Assert.NotNull(expense.ReceiptPhotoId);
        Assert.Equal(opening - 850m, (await ScopedAsync(app, sp => sp.GetRequiredService<belvaTo.Shared.Infrastructure.Api.ICashFlowApi>().GetAsync("shop-1"))).Data!.OpeningBalance);

        // Opening the photo dialog for that expense shows the slip under the expense's
        // description.
        await cut.InvokeAsync(() => dialogs.ShowAsync<ReceiptPhotoDialog>("Slip", new DialogParameters<ReceiptPhotoDialog> { { x => x.Expense, expense } }));
        Act(cut, () => Assert.Contains("Slip for Electricity for March", cut.Markup));
    }

    [Fact]
    public async Task A_tills_shift_opens_from_the_list_takes_an_incident_and_its_drawers_cash_and_shows_its_variance_once_closed()
    {
        var till = await cloud.TillSignedInAsync();
        var session = till.Services.GetRequiredService<UserSession>();
        var (shift, _) = await ScopedAsync(till, sp => sp.GetRequiredService<IShiftService>().StartAsync(
            new StartShiftRequest("shop-1", session.UserId!, session.FullName!, "Morning", 0m)));
        // If starting gives no shift, the test uses the first open shift of shop-1 instead.
        shift ??= (await ScopedAsync(till, sp => sp.GetRequiredService<IShiftService>().GetByShopAsync("shop-1"))).First(s => s.Status == "Open");
        // Drawer REG-06 opens with a float of 100 and belongs to the shift, so the shift's pages
        // list it.
        var (_, error) = await ScopedAsync(till, sp => sp.GetRequiredService<ICashDrawerService>().OpenAsync(
            new OpenDrawerRequest("shop-1", session.UserId!, session.FullName!, "REG-06", shift.Id, 100m, null, [], 100m)));
        Assert.Null(error);

        var (app, ctx, cut) = await cloud.OpenAdminAsync("/admin/shifts");
        await using var _ = ctx;
        // Leaving the list disposes its pager's popover, which asks the renderer what it is.
        ctx.SetRendererInfo(new Microsoft.AspNetCore.Components.RendererInfo("WebView", true));
        // Clicking the open shift's row leads to its detail page.
        Act(cut, () => cut.FindAll("tbody tr").First(r => r.TextContent.Contains("Open")).Click());
        Act(cut, () => Assert.Contains("Shift opened by " + shift.ManagerName, cut.Markup));
        // The till opens the shift with no float and counts it into the drawer.
        var floats = (await ScopedAsync(app, sp => sp.GetRequiredService<ICashDrawerService>().GetByShiftAsync(shift.Id))).Sum(d => d.OpeningBalance);
        Act(cut, () => Assert.Contains("Float " + Money.F(floats, 2), cut.Find(".mud-main-content").TextContent));
        Act(cut, () => Button(cut, "Add incident").Click());
        // Log incident stays disabled until the description box has text.
        Act(cut, () => Assert.True(Button(cut, "Log incident").HasAttribute("disabled")));
        Act(cut, () => cut.Find(".mud-dialog textarea").Change("Customer's card was charged twice"));
        Act(cut, () => Button(cut, "Log incident").Click());
        Act(cut, () => Assert.Contains("Customer's card was charged twice", cut.Markup));

        // No kind is picked in this dialog, and the row afterwards shows 120 (the 100 float plus
        // 20), so the amount goes into the drawer.
        Act(cut, () => cut.FindAll("tbody tr").First(r => r.TextContent.Contains("REG-06")).QuerySelectorAll("button").First(b => b.TextContent.Contains("Cash in/out")).Click());
        Act(cut, () => Field(cut, "Amount").Change("20"));
        Act(cut, () => Field(cut, "Reason").Change("Change from the bank"));
        Act(cut, () => Button(cut, "Add movement").Click());
        Act(cut, () => Assert.Contains(Money.F(120m, 2), cut.FindAll("tbody tr").First(r => r.TextContent.Contains("REG-06")).TextContent));
        Act(cut, () => cut.FindAll("tbody tr").First(r => r.TextContent.Contains("REG-06")).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Close").Click());
        // Counting 115 against the expected 120 leaves the drawer five short.
        Act(cut, () => Field(cut, "Actual cash in drawer").Change("115"));
        Act(cut, () => Button(cut, "Close drawer").Click());
        Act(cut, () => Assert.Contains("Closed", cut.FindAll("tbody tr").First(r => r.TextContent.Contains("REG-06")).TextContent));

        // The shift is closed from the till with 115 counted and a note about the shortfall.
        Assert.Null((await ScopedAsync(till, sp => sp.GetRequiredService<IShiftService>().CloseAsync(shift.Id, new CloseShiftRequest(shift.Id, 115m, "Five short")))).Error);
        // The expected total is summed over all of the shift's drawers. A + is prefixed only when
        // 115 minus that total is zero or more, so an expected 120 would show as −5 with no sign
        // added.
        var expected = (await ScopedAsync(app, sp => sp.GetRequiredService<ICashDrawerService>().GetByShiftAsync(shift.Id))).Sum(d => d.ExpectedBalance);
        var nav = ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        await cut.InvokeAsync(() => nav.NavigateTo("/admin/shifts"));
        // Going to the list and then back to the shift loads its detail page afresh, now as a
        // closed shift.
        await cut.InvokeAsync(() => nav.NavigateTo($"/admin/shifts/{shift.Id}"));
        Act(cut, () => Assert.Contains($"Variance {(115m - expected >= 0 ? "+" : "")}{Money.F(115m - expected, 2)}", cut.Find(".mud-main-content").TextContent));
        Assert.Contains("Five short", cut.Markup);

        var all = await ScopedAsync(app, sp => sp.GetRequiredService<IShiftService>().GetByShopAsync("shop-1"));
        await cut.InvokeAsync(() => nav.NavigateTo("/admin/shifts/performance"));
        // The incident logged earlier is still open, so the performance page counts it.
        Act(cut, () => Assert.Contains("1 open incident(s)", cut.Markup));
        Act(cut, () => Assert.Contains(Money.F(all.Sum(s => s.TotalSales), 2), cut.Markup));
        // The incident was logged without choosing a type and is stored as Other.
        Assert.Contains(all, s => s.Id == shift.Id && s.Status == "Closed" && s.Incidents.Single().Type == "Other");
    }
}
