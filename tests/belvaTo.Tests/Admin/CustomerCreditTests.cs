/*
 * Drives the admin app in bUnit against the cloud fixture, which all tests in the "cloud"
 * collection share. Each test sets up data by calling the app's services in a fresh scope
 * (CustomerAsync, SellAsync, SummaryAsync), then renders an admin page and works it through label-
 * and text-based lookups. Every UI step runs inside Act, which retries it after renders until it
 * passes or 15 seconds run out. Checks read either the rendered markup, the services again, or
 * cloud.Store directly. Customers, the rice product and the loyalty programme all live in that
 * shared store, so one test's changes stay visible to the next.
 */
using belvaTo.Admin.Shared.Features.Customers.Dialogs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's customer jobs against the stand-in: customers, points, credit accounts, statements, reports and wallets.</summary>
[Collection("cloud")]
public sealed class CustomerCreditTests(CloudFixture cloud)
{
    /// <summary>
    /// One time limit for every retried UI step, and for waiting on a dialog's result when a
    /// customer is added.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// WaitForAssertion runs the step again after each render until it stops throwing. A lookup
    /// that finds nothing yet throws, so the step waits for the element instead of failing at once.
    /// </summary>
    private static void Act(IRenderedComponent<AdminRoot> cut, Action step) => cut.WaitForAssertion(step, Wait);

    /// <summary>
    /// Matches the first element whose trimmed text starts with the given text, so "Save" also
    /// matches "Save changes". Callers narrow the selector (for example ".mud-dialog button") when
    /// a page has both. First throws when nothing matches, which makes Act try again.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        Act(cut, () => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click());

    /// <summary>The last input labelled <paramref name="label"/>, in the open dialog unless <paramref name="scope"/> says otherwise.</summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label, string scope = ".mud-dialog") =>
        cut.Find("#" + cut.FindAll(scope + " label").Last(l => l.TextContent.Trim().StartsWith(label)).GetAttribute("for"));

    /// <summary>
    /// Unlike Click, this is not wrapped in Act, so callers put it inside one themselves. It looks
    /// only at buttons in the open dialog.
    /// </summary>
    private static AngleSharp.Dom.IElement Button(IRenderedComponent<AdminRoot> cut, string text) =>
        cut.FindAll(".mud-dialog button").First(b => b.TextContent.Trim().StartsWith(text));

    /// <summary>A customer made at the till; with <paramref name="onAccount"/>, given credit (the shop's R500 limit) and sold that much on account.</summary>
    private static async Task<CustomerDto> CustomerAsync(MauiApp app, string name, decimal onAccount = 0)
    {
        // Each helper makes its own scope, so the services it resolves are disposed when the
        // helper returns.
        using var scope = app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        var customer = (await sp.GetRequiredService<ICustomerService>().CreateAsync(new CreateCustomerRequest("shop-1", name, "Tester", name.ToLowerInvariant() + "@example.com", null, null)))!;
        if (onAccount > 0)
        {
            // No limit is set here, so the account takes the shop's limit. With the R500 limit, an
            // account that owes 130 shows "R370.00 left" on the dashboard.
            Assert.True((await sp.GetRequiredService<ICreditService>().UpdateAccountAsync("shop-1", customer.Id, new UpdateCreditAccountRequest { CreditEnabled = true })).Ok);
            // Puts the balance on the account with a real on-account sale; a refusal would fail
            // here instead of in the test that uses the customer.
            Assert.Null(await SellAsync(app, customer, onAccount, "On account"));
        }
        return customer;
    }

    /// <summary>
    /// Static, so the rice product is created once, on the first sale in this class, and its id is
    /// reused by every later sale.
    /// </summary>
    private static ProductDto? _rice;

    /// <summary>A sale of loose rice (R0.50 a unit) worth <paramref name="amount"/> for the customer, as the till sends it; the refusal or null.</summary>
    private static async Task<string?> SellAsync(MauiApp app, CustomerDto customer, decimal amount, string method)
    {
        using var scope = app.Services.CreateScope();
        var sp = scope.ServiceProvider;
        // The product's 0.5 price matches the 0.5 unit price that each sale line sends.
        _rice ??= (await sp.GetRequiredService<IProductService>().CreateAsync(new CreateProductRequest("shop-1", "Loose rice", "", 0.5m, 0.3m, "", null, null, 10000)))!;
        // The quantity is twice the amount at 0.5 each, so the line total equals the amount: R130
        // gives 260 units. One tender of the same amount pays for it with the given method. Only
        // the error is kept, and null means the sale went through.
        var (_, error) = await ApiCalls.TryAsync(() => sp.GetRequiredService<ITransactionApi>().ProcessAsync(new ProcessTransactionRequest("shop-1", "owner", null, null,
            [new(_rice.Id, amount * 2, 0.5m, 0, _rice.Name, null, null, null, null, null, null)], [new(method, amount, null, null)], customer.Id, 0, "Thandi", null, null, null, null)));
        return error;
    }

    private static async Task<CreditSummaryDto> SummaryAsync(MauiApp app, string customerId)
    {
        using var scope = app.Services.CreateScope();
        // Data is assumed present; a failed call surfaces as a null reference here.
        return (await scope.ServiceProvider.GetRequiredService<ICreditService>().GetSummaryAsync("shop-1", customerId)).Data!;
    }

    [Fact]
    public async Task A_customer_needs_a_first_name_and_keeps_the_address_given()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Lindiwe");
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/customers/{customer.Id}");
        await using var _ = ctx;
        Click(cut, "button", "Edit");
        // Clearing the only required field makes Save show the validation message instead of
        // closing the dialog.
        Act(cut, () => Field(cut, "First name").Change(""));
        Click(cut, ".mud-dialog button", "Save changes");
        Act(cut, () => Assert.Contains("First name required", cut.Markup));

        Act(cut, () => Field(cut, "First name").Change("Lindi"));
        Act(cut, () => Field(cut, "Street address").Change("12 Loop Street"));
        Act(cut, () => Field(cut, "Town / city").Change("Durban"));
        Click(cut, ".mud-dialog button", "Save changes");
        // The street and town are shown joined with a comma.
        Act(cut, () => Assert.Contains("12 Loop Street, Durban", cut.Markup));
        // Not wrapped in Act because the step above already waited for the render that followed
        // the save.
        Assert.Contains("Lindi Tester", cut.Markup);
    }

    [Fact]
    public async Task A_customer_added_with_buying_on_account_on_gets_a_credit_account()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/");
        await using var _ = ctx;
        IDialogReference made = null!;
        // The dialog is opened through IDialogService on the renderer's dispatcher, and its
        // reference is kept so the created customer can be read from its result.
        await cut.InvokeAsync(async () => made = await ctx.Services.GetRequiredService<IDialogService>().ShowAsync<CustomerFormDialog>("New customer"));
        Act(cut, () => Field(cut, "First name").Change("Sizwe"));
        // The dialog's switch is turned on, which this test expects to open a credit account with
        // the new customer.
        Act(cut, () => cut.Find(".mud-dialog .mud-switch input").Change(true));
        Click(cut, ".mud-dialog button", "Add customer");
        // The dialog closes with the new customer as its result data. WaitAsync stops the test
        // after the shared wait instead of hanging.
        var customer = (CustomerDto)(await made.Result.WaitAsync(Wait))!.Data!;
        var credit = await SummaryAsync(app, customer.Id);
        // The new account gets the shop's R500 default limit.
        Assert.Equal(("Active", true, 500m), (credit.Status, credit.CanBuyOnCredit, credit.CreditLimit));
    }

    [Fact]
    public async Task Customers_added_on_their_page_are_found_by_name_or_phone_and_open_their_profile()
    {
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/admin/customers");
        await using var _ = ctx;
        foreach (var (name, phone) in new[] { ("Nomathemba", "0825550101"), ("Pieter", "0835550202") })
        {
            Click(cut, "button", "Add customer");
            Act(cut, () => Field(cut, "First name").Change(name));
            Act(cut, () => Field(cut, "Phone").Change(phone));
            Click(cut, ".mud-dialog button", "Add customer");
            // Waits for the new row before the loop adds the next customer, so the second Add
            // customer click does not hit a dialog still closing.
            Act(cut, () => Assert.Contains(name, cut.Find("tbody").TextContent));
        }
        // An empty scope searches every label on the page, not just the dialog. Input fires the
        // input event, which the search box reacts to while typing.
        Act(cut, () => Field(cut, "Name or phone", "").Input("Nomathemba"));
        Act(cut, () => Assert.Equal("Nomathemba", Assert.Single(cut.FindAll("tbody tr")).QuerySelector("a")!.TextContent.Trim()));
        Act(cut, () => Field(cut, "Name or phone", "").Input("0835550202"));
        // The search matches on phone number as well as name, again down to a single row.
        Act(cut, () => Assert.Contains("Pieter", Assert.Single(cut.FindAll("tbody tr")).TextContent));
        Act(cut, () => cut.Find("tbody a").Click());
        // The name link opens the profile, which shows the phone number saved in the dialog.
        Act(cut, () => Assert.Contains("0835550202", cut.Markup));
    }

    [Fact]
    public async Task A_manager_saves_the_credit_rules_on_the_shop_settings_page_and_a_cashier_cant()
    {
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/admin/shop/settings");
        await using var _ = ctx;
        Act(cut, () => Field(cut, "How customers can pay you", "").Change("EFT to FNB 62000000000"));
        Click(cut, "button", "Save");
        Act(cut, () => Assert.Contains("Shop settings saved", cut.Markup));
        // The stored shop settings are read straight from the fixture's store, not through the UI.
        Assert.Equal("EFT to FNB 62000000000", cloud.Store.Shops["shop-1"].CreditSettings.PaymentDetails);

        var till = await cloud.TillSignedInAsync();
        using var scope = till.Services.CreateScope();
        // The same save made with the till's sign-in comes back with an error, not an exception.
        var (_, error) = await scope.ServiceProvider.GetRequiredService<IShopService>().SaveCreditSettingsAsync("shop-1", new CreditSettingsDto { PaymentDetails = "Cash only" });
        Assert.Equal("Only a manager sets the credit rules.", error);
        // The refused save left the manager's value unchanged.
        Assert.Equal("EFT to FNB 62000000000", cloud.Store.Shops["shop-1"].CreditSettings.PaymentDetails);
    }

    [Fact]
    public async Task Points_are_added_with_a_reason_and_show_in_the_history()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Zanele");
        // A R80 cash sale earns points first, so the history has an "Earned on sale" row before
        // any manual change.
        Assert.Null(await SellAsync(admin, customer, 80m, "Cash"));
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/customers/{customer.Id}");
        await using var _ = ctx;
        Act(cut, () => Assert.Contains("Earned on sale", cut.Markup));
        Act(cut, () => cut.Find("[aria-label='Add or remove points']").Click());
        Act(cut, () => Field(cut, "Points to add").Change("40"));
        // Save stays disabled until a reason is typed, even with a number of points filled in.
        Act(cut, () => Assert.True(Button(cut, "Save").HasAttribute("disabled")));
        Act(cut, () => Field(cut, "Reason").Input("Goodwill for a late order"));
        Act(cut, () => Button(cut, "Save").Click());
        // 80 earned on the sale plus the 40 added gives 120.
        Act(cut, () => Assert.Contains("Zanele now has 120 points", cut.Markup));
        Act(cut, () => Assert.Contains("Goodwill for a late order", cut.Markup));
    }

    [Fact]
    public async Task The_rewards_programme_needs_named_tiers_and_its_earn_rate_drives_the_points_a_sale_gives()
    {
        var (app, ctx, cut) = await cloud.OpenAdminAsync("/admin/loyalty");
        await using var _ = ctx;
        using var scope = app.Services.CreateScope();
        var loyalty = scope.ServiceProvider.GetRequiredService<ILoyaltyService>();
        // Keeps the programme as it was, so the finally block can put it back for later tests that
        // share the store.
        var before = (await loyalty.GetProgramAsync("shop-1")).Data!;
        try
        {
            Act(cut, () => Field(cut, "Points per R1", "").Change("2"));
            // Its icons reach the SVG with their quotes, so each path is drawn.
            Assert.DoesNotContain(cut.FindAll("svg path"), p => p.GetAttribute("d")?.StartsWith('"') == true);
            // The new tier starts without a name, so the first save is refused with the message
            // below.
            Click(cut, "button", "Add a tier");
            Click(cut, "button", "Save");
            Act(cut, () => Assert.Contains("Give every tier a name (or remove it).", cut.Markup));
            Act(cut, () => Field(cut, "Tier", "").Change("Gold"));
            Click(cut, "button", "Save");
            Act(cut, () => Assert.Contains("Saved. The tills use the new rules", cut.Markup));

            var customer = await CustomerAsync(app, "Thabo");
            Assert.Null(await SellAsync(app, customer, 50m, "Cash"));
            var profile = (await loyalty.GetCustomerProfileAsync("shop-1", customer.Id, 5)).Data!;
            // At 2 points per rand, a R50 sale gives 100 points. That leaves the customer at
            // "Member", with the newly added "Gold" as the next tier.
            Assert.Equal((100, "Member", "Gold"), (profile.CurrentBalance, profile.Tier, profile.NextTier));
        }
        finally
        {
            // Runs even when an assertion fails, so the raised earn rate and the added tier don't
            // leak into other tests.
            await loyalty.ConfigureAsync("shop-1", new ConfigureLoyaltyRequest(true, before.ProgramName, before.PointsPerRand, before.MinimumEarnAmount,
                before.PointsPerRandRedemption, before.MinimumRedemptionPoints, before.MaxRedemptionPct, 0, false, 0, null,
                [.. before.Tiers.Select(t => new TierRequest(t.Name, t.MinimumPoints, t.EarnMultiplier))], before.PointsExpireAfterMonths));
        }
    }

    [Fact]
    public async Task The_credit_dashboard_lists_what_each_account_owes()
    {
        var admin = await cloud.AdminSignedInAsync();
        // R130 on account against the R500 limit leaves R370 of credit.
        var customer = await CustomerAsync(admin, "Nandi", onAccount: 130m);
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/admin/credit");
        await using var _ = ctx;
        Act(cut, () => Assert.Contains("Nandi Tester", cut.Find("table").TextContent));
        // Reads the text of the whole table row for this customer, so the balance and the
        // remaining credit are both checked on the same row.
        var row = cut.FindAll("tr").First(r => r.TextContent.Contains("Nandi Tester")).TextContent;
        Assert.Contains("R130.00", row);
        Assert.Contains("R370.00 left", row);
    }

    [Fact]
    public async Task Credit_given_with_its_own_limit_refuses_a_sale_over_it_and_takes_a_payment_of_more_than_zero()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Palesa");
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/customers/{customer.Id}");
        await using var _ = ctx;
        Click(cut, "button", "Give credit");
        // The switch is picked by its label because the dialog has more than one switch.
        Act(cut, () => cut.FindAll(".mud-dialog .mud-switch").First(s => s.TextContent.Contains("Own credit limit")).QuerySelector("input")!.Change(true));
        Act(cut, () => Field(cut, "Credit limit").Change("100"));
        Act(cut, () => cut.FindAll(".mud-dialog .mud-switch").First(s => s.TextContent.Contains("Own grace period")).QuerySelector("input")!.Change(true));
        Act(cut, () => Field(cut, "Grace days").Change("9"));
        PayrollTests.Pick(cut, "Send account messages by", "WhatsApp");
        Click(cut, ".mud-dialog button", "Save");
        // "Own limit" shows once the dialog has saved the account's own limit.
        Act(cut, () => Assert.Contains("Own limit", cut.Markup));
        // Saved again unchanged, the account keeps its own grace and its own channel.
        Act(cut, () => cut.Find("button[aria-label='More credit actions']").Click());
        Click(cut, ".mud-menu-item", "Edit credit limit");
        Click(cut, ".mud-dialog button", "Save");
        // Waits for the dialog to close, which means the save finished before the summary is read.
        Act(cut, () => Assert.Empty(cut.FindAll(".mud-dialog")));
        var saved = await SummaryAsync(admin, customer.Id);
        // GraceDays 9 and the WhatsApp channel survive the second save, and the account still does
        // not use the shop's default channel.
        Assert.Equal((9, "WhatsApp", false), (saved.GraceDays, saved.Channel, saved.UsesDefaultChannel));

        // R130 on account is over the account's own R100 limit and is refused with this message.
        Assert.Equal("That takes Palesa over the credit limit.", await SellAsync(admin, customer, 130m, "On account"));
        // R65 fits under the R100 limit and is accepted.
        Assert.Null(await SellAsync(admin, customer, 65m, "On account"));
        // Navigates with a full reload (forceLoad true) so the page shows the sale made through
        // the service rather than what it rendered earlier.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>().NavigateTo($"/admin/customers/{customer.Id}", true));
        Click(cut, "button", "Record payment");
        Act(cut, () => Field(cut, "Amount received").Input("0"));
        // An amount of zero keeps Record disabled.
        Act(cut, () => Assert.True(Button(cut, "Record").HasAttribute("disabled")));
        Act(cut, () => Field(cut, "Amount received").Input("25"));
        Act(cut, () => Button(cut, "Record").Click());
        // The R65 owed less the R25 received leaves R40.
        Act(cut, () => Assert.Contains("recorded — balance R40.00", cut.Markup));
        Assert.Equal(40m, (await SummaryAsync(admin, customer.Id)).Outstanding);
    }

    [Fact]
    public async Task A_statement_sent_by_email_is_recorded_on_the_account()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Mpho", onAccount: 50m);
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/customers/{customer.Id}");
        await using var _ = ctx;
        Click(cut, "button", "Send statement");
        // The Email option is picked by clicking the input inside the radio whose text starts with
        // "Email".
        Act(cut, () => cut.FindAll(".mud-dialog .mud-radio").First(r => r.TextContent.Trim().StartsWith("Email")).QuerySelector("input")!.Click());
        Click(cut, ".mud-dialog button", "Send");
        Act(cut, () => Assert.Contains("Statement by email: Sent", cut.Markup));
        Act(cut, () => Assert.Contains("Messages (1)", cut.Markup));
        // The send was stored as an email delivery to the address CustomerAsync built from the
        // name.
        Assert.Contains(cloud.Store.Shops["shop-1"].Deliveries, d => d.To == "mpho@example.com" && d.Channel == "email");
    }

    [Fact]
    public async Task The_outstanding_report_totals_the_balances_and_exports_as_a_file()
    {
        var admin = await cloud.AdminSignedInAsync();
        await CustomerAsync(admin, "Refilwe", onAccount: 42.50m);
        var (_, ctx, cut) = await cloud.OpenAdminAsync("/admin/credit/reports");
        await using var _ = ctx;
        Act(cut, () => Assert.Contains("Refilwe Tester", cut.Markup));
        Act(cut, () => Assert.Contains("TOTAL", cut.Markup));
        // The export is looked for in the Downloads folder under the user profile.
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // Files already there are noted first, so the export is found as the one new file, even if
        // earlier runs left files behind.
        var before = Directory.Exists(downloads) ? Directory.GetFiles(downloads, "credit-outstanding-*.csv") : [];
        Click(cut, "button", "Export CSV");
        string saved = null!;
        // Retried until exactly one new matching file exists; Single throws while there are none
        // or more than one.
        Act(cut, () => saved = Directory.GetFiles(downloads, "credit-outstanding-*.csv").Except(before).Single());
        // The file shows as soon as it is made, before its rows are written.
        try { Act(cut, () => Assert.Contains("Refilwe Tester", File.ReadAllText(saved))); }
        finally { File.Delete(saved); }
    }

    [Fact]
    public async Task A_wallet_is_loaded_and_a_top_up_reversed_while_the_money_is_there()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Kagiso");
        var (_, ctx, cut) = await cloud.OpenAdminAsync($"/admin/customers/{customer.Id}");
        await using var _ = ctx;
        Click(cut, "button", "Load wallet");
        Act(cut, () => Field(cut, "Amount").Change("100"));
        // The button text carries the amount typed in, formatted as R100.00.
        Click(cut, ".mud-dialog button", "Load R100.00");
        Act(cut, () => Assert.Contains("Loaded (Card)", cut.Markup));
        Click(cut, "button", "Reverse");
        Click(cut, ".mud-dialog button", "Reverse");
        Act(cut, () => Assert.Contains("Top-up reversed", cut.Markup));
        using var scope = admin.Services.CreateScope();
        var wallet = (await scope.ServiceProvider.GetRequiredService<ICreditService>().GetWalletAsync("shop-1", customer.Id)).Data!;
        // Balance 0 with two entries: the top-up and its reversal are both kept.
        Assert.Equal((0m, 2), (wallet.Balance, wallet.Entries.Count));
    }

    [Fact]
    public async Task A_reversed_payment_reopens_its_invoice_and_overpaying_or_cancelling_leaves_credit_on_the_account()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Lerato", onAccount: 60m);
        using var scope = admin.Services.CreateScope();
        var credit = scope.ServiceProvider.GetRequiredService<ICreditService>();
        async Task<CreditInvoiceDto> InvoiceAsync() => (await credit.GetAccountAsync("shop-1", customer.Id)).Data!.Invoices.Single();

        // The operation id "op-1" identifies this payment, so a repeat with the same id is
        // recognised.
        var paid = await credit.RecordPaymentAsync("shop-1", customer.Id, new RecordCreditPaymentRequest(60m, "Cash", null, null, null, "op-1"));
        Assert.Equal(("Paid", 0m), ((await InvoiceAsync()).State, paid.Data!.BalanceAfter));
        // Sending "op-1" again still reports a balance of 0, not -60, so the repeat did not take
        // the money a second time.
        Assert.Equal(0m, (await credit.RecordPaymentAsync("shop-1", customer.Id, new RecordCreditPaymentRequest(60m, "Cash", null, null, null, "op-1"))).Data!.BalanceAfter);

        var entry = (await credit.GetStatementAsync("shop-1", customer.Id)).Data!.Rows.Single(r => r.Type == "Payment");
        Assert.True((await credit.ReversePaymentAsync("shop-1", entry.Id, "Cheque bounced")).Ok);
        // A payment that is already reversed cannot be reversed again.
        Assert.False((await credit.ReversePaymentAsync("shop-1", entry.Id, "Again")).Ok);
        // The reversal reopened the invoice with its full R60 outstanding.
        Assert.Equal(("Open", 60m), ((await InvoiceAsync()).State, (await InvoiceAsync()).Outstanding));
        Assert.True((await credit.GetStatementAsync("shop-1", customer.Id)).Data!.Rows.Single(r => r.Type == "Payment").Reversed);

        await credit.RecordPaymentAsync("shop-1", customer.Id, new RecordCreditPaymentRequest(80m, "Card", null, null, null, "op-2"));
        var over = await SummaryAsync(admin, customer.Id);
        // R80 paid against R60 owed leaves -20 outstanding, shown as R20 of credit.
        Assert.Equal((-20m, 20m), (over.Outstanding, over.CreditBalance));

        Assert.Null(await SellAsync(admin, customer, 30m, "On account"));
        // The R30 on-account sale makes a second invoice, the only one still open.
        var second = (await credit.GetAccountAsync("shop-1", customer.Id)).Data!.Invoices.First(i => i.State == "Open");
        Assert.True((await credit.CancelInvoiceAsync("shop-1", second.Id, "Wrong customer")).Ok);
        // Cancelling that invoice removes the R30, and the balance goes back to the R20 credit.
        Assert.Equal(-20m, (await SummaryAsync(admin, customer.Id)).Balance);
    }

    [Fact]
    public async Task Ageing_sums_every_entry_so_an_adjustment_is_owed_as_current()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Zodwa", onAccount: 50m);
        using var scope = admin.Services.CreateScope();
        // A R25 adjustment is added to the R50 already owed on account.
        Assert.True((await scope.ServiceProvider.GetRequiredService<ICreditService>().AdjustAsync("shop-1", customer.Id, 25m, "Delivery fee")).Ok);
        var summary = await SummaryAsync(admin, customer.Id);
        // The whole R75 falls in the first ageing bucket, the adjustment included.
        Assert.Equal((75m, 75m), (summary.Balance, summary.Ageing[0]));
    }

    [Fact]
    public async Task A_top_up_already_spent_cant_be_reversed()
    {
        var admin = await cloud.AdminSignedInAsync();
        var customer = await CustomerAsync(admin, "Tumi");
        using var scope = admin.Services.CreateScope();
        var credit = scope.ServiceProvider.GetRequiredService<ICreditService>();
        // R50 is received by card and put into the wallet; WalletAfter confirms R50 landed there.
        var loaded = await credit.ReceiveAsync("shop-1", customer.Id, new ReceivePaymentRequest(50m, "Card", null, null, 0m, 50m, null, null, "top-1"));
        Assert.Equal(50m, loaded.Data!.WalletAfter);
        // R30 of the wallet is spent on a sale, leaving R20.
        Assert.Null(await SellAsync(admin, customer, 30m, "Wallet"));

        var topUp = (await credit.GetWalletAsync("shop-1", customer.Id)).Data!.Entries.Single(e => e.Type == "TopUp");
        var reversed = await credit.ReverseWalletTopUpAsync("shop-1", topUp.Id, "Customer asked");
        // The R20 left is less than the R50 top-up, so the reversal is refused with this message.
        Assert.Equal("The money has been spent: the wallet holds less than the top-up.", reversed.Error);
        // The refused reversal did not change the wallet, which still holds R20.
        Assert.Equal(20m, (await credit.GetWalletAsync("shop-1", customer.Id)).Data!.Balance);
    }
}
