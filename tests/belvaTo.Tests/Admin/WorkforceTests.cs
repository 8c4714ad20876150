using belvaTo.Admin.Shared.Features.Workforce.Dialogs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>
/// The admin's workforce jobs against the stand-in: the times home, time entries, leave, loans and
/// the workforce settings. Hillside Security is the seed's times-only shop.
/// </summary>
[Collection("cloud")]
public sealed class WorkforceTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static async Task<T> Call<T>(MauiApp app, Func<IWorkforceApi, Task<ApiResponse<T>>> call)
    {
        using var scope = app.Services.CreateScope();
        var res = await call(scope.ServiceProvider.GetRequiredService<IWorkforceApi>());
        Assert.True(res.Success, res.Message);
        return res.Data!;
    }

    private static async Task<T> ResultOf<T>(IDialogReference dialog) => (T)(await dialog.Result.WaitAsync(Wait))!.Data!;

    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click(), Wait);

    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label) =>
        cut.FindAll(".mud-dialog .mud-input-control").First(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input, textarea")!;

    [Fact]
    public async Task The_times_home_of_a_times_only_shop_shows_who_clocked_in_at_the_kiosk()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        KioskClockRequest Clock(ClockAction action) => new("shop-3", "3002", "1111", action, "test-kiosk", Guid.NewGuid().ToString("N"), DateTime.UtcNow);
        await Call(app, api => api.KioskClockAsync(Clock(ClockAction.ClockIn)));
        try
        {
            await using var ctx = CloudFixture.Blazor(app);
            var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
            cut.WaitForAssertion(() =>
            {
                Assert.Contains("Your team today", cut.Markup);
                Assert.Contains("In since", cut.FindAll(".th-row").Single(r => r.TextContent.Contains("Thabo Nkosi")).TextContent);
            }, Wait);
        }
        finally { await Call(app, api => api.KioskClockAsync(Clock(ClockAction.ClockOut))); }
    }

    [Fact]
    public async Task A_manager_adds_an_entry_with_a_reason_and_saving_a_flagged_one_approves_it()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var ayanda = (await Call(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Ayanda Zungu");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();

        IDialogReference added = null!;
        await cut.InvokeAsync(async () => added = await dialogs.ShowAsync<TimeEntryDialog>("Add entry", new DialogParameters<TimeEntryDialog>
            { { x => x.Employees, [ayanda] }, { x => x.EmployeeId, ayanda.Id } }));
        cut.WaitForAssertion(() => Assert.True(cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Add entry")).HasAttribute("disabled")), Wait);
        cut.WaitForAssertion(() => Field(cut, "Reason").Change("Forgot to clock in"), Wait);
        Click(cut, ".mud-dialog button", "Add entry");
        var entry = await ResultOf<TimeEntryDto>(added);
        Assert.Equal(DateTime.Today.AddHours(8), entry.ClockIn.ToLocalTime());
        Assert.Equal(DateTime.Today.AddHours(17), entry.ClockOut!.Value.ToLocalTime());

        // A second entry over the same hours is flagged for review.
        var overlap = await Call(app, api => api.AddManualEntryAsync(new ManualEntryRequest("shop-3", ayanda.Id,
            entry.ClockIn.AddHours(1), entry.ClockIn.AddHours(3), null, null, "Second shift", null)));
        Assert.Contains(overlap.Exceptions, x => x.Type == AttendanceExceptionType.Duplicate && x.ResolvedAt is null);

        IDialogReference edited = null!;
        await cut.InvokeAsync(async () => edited = await dialogs.ShowAsync<TimeEntryDialog>("Fix entry", new DialogParameters<TimeEntryDialog>
            { { x => x.Entry, overlap } }));
        cut.WaitForAssertion(() => Assert.Contains("Duplicate", cut.Find(".mud-dialog .mud-alert").TextContent), Wait);
        cut.WaitForAssertion(() => Field(cut, "Reason").Change("Checked with Ayanda: she did both"), Wait);
        Click(cut, ".mud-dialog button", "Save & approve");
        var saved = await ResultOf<TimeEntryDto>(edited);
        Assert.All(saved.Exceptions, x => Assert.NotNull(x.ResolvedAt));
        Assert.Contains(saved.Exceptions, x => x.Type == AttendanceExceptionType.EditedByManager);
    }

    [Fact]
    public async Task A_clocking_selfie_is_shown_with_its_distance_from_the_site()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        // A selfie that came with a WhatsApp clocking (the shop's WhatsApp is not connected here).
        lock (cloud.Store.Gate)
            cloud.Store.Shops["shop-3"].ClockPhotos["selfie-1"] = new ClockPhotoDto { ContentType = "image/png", Base64 = "iVBORw0KGgo=", ReceivedAt = DateTime.UtcNow };
        var entry = new TimeEntryDto
        {
            Id = "e1", EmployeeName = "Thabo Nkosi", WorkDate = "2026-03-02", ClockIn = DateTime.UtcNow,
            ClockInLocation = new GeoPointDto(-26.1, 28.05) { PhotoId = "selfie-1", DistanceToSiteMetres = 12.6 },
            ClockOutLocation = new GeoPointDto(-26.1, 28.05) { PhotoId = "gone" },
        };
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<ClockPhotoDialog>("Photos",
            new DialogParameters<ClockPhotoDialog> { { x => x.Entry, entry } }));
        cut.WaitForAssertion(() =>
        {
            Assert.Equal("data:image/png;base64,iVBORw0KGgo=", cut.Find(".mud-dialog img.cp-img").GetAttribute("src"));
            Assert.Contains("13 m from the site", cut.Find(".mud-dialog").TextContent);
            Assert.Contains("Photo not found.", cut.Find(".mud-dialog").TextContent);
        }, Wait);
    }

    [Fact]
    public async Task Leave_longer_than_the_balance_is_refused_until_the_balance_is_adjusted()
    {
        var app = await cloud.AdminSignedInAsync();
        var lerato = (await Call(app, api => api.GetEmployeesAsync("shop-1"))).Single(e => e.DisplayName == "Lerato Khumalo");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        var dialogs = ctx.Services.GetRequiredService<IDialogService>();
        const int days = 20;

        async Task<IDialogReference> AskAsync()
        {
            IDialogReference asked = null!;
            await cut.InvokeAsync(async () => asked = await dialogs.ShowAsync<LeaveRequestDialog>("Leave", new DialogParameters<LeaveRequestDialog>
                { { x => x.Employee, lerato }, { x => x.AsManager, true } }));
            cut.WaitForAssertion(() => Field(cut, "Working days").Change(days.ToString()), Wait);
            Click(cut, ".mud-dialog button", "Apply & approve");
            return asked;
        }

        var refused = await AskAsync();
        cut.WaitForAssertion(() => Assert.Contains($"day(s) of annual leave left, and this asks for {days}.", cut.Find(".mud-dialog .mud-alert").TextContent), Wait);
        await cut.InvokeAsync(() => refused.Close());

        IDialogReference adjusted = null!;
        await cut.InvokeAsync(async () => adjusted = await dialogs.ShowAsync<LeaveAdjustDialog>("Adjust", new DialogParameters<LeaveAdjustDialog>
            { { x => x.Employee, lerato } }));
        cut.WaitForAssertion(() => Field(cut, "Days (+ / −)").Change(days.ToString()), Wait);
        cut.WaitForAssertion(() => Field(cut, "Note").Input("Opening balance from the old system"), Wait);
        Click(cut, ".mud-dialog button", "Adjust");
        Assert.True(await ResultOf<bool>(adjusted));

        var leave = await ResultOf<LeaveRequestDto>(await AskAsync());
        Assert.Equal((LeaveType.Annual, LeaveRequestStatus.Approved, (decimal)days), (leave.Type, leave.Status, leave.Days));
        // The days it drew on are spent: one more is more than is left.
        using var scope = app.Services.CreateScope();
        var today = DateOnly.FromDateTime(DateTime.Today);
        var more = await Assert.ThrowsAsync<Refit.ApiException>(() => scope.ServiceProvider.GetRequiredService<IWorkforceApi>()
            .CreateLeaveAsync(new LeaveRequestBody(lerato.Id, LeaveType.Annual, today, today, 1, null, null, true)));
        Assert.Contains("annual leave left", more.Content);
    }

    [Fact]
    public async Task Workforce_settings_take_a_site_where_this_machine_is_and_keep_it()
    {
        Environment.SetEnvironmentVariable("BELVATO_LOCATION", "-26.107612,28.056701");
        try
        {
            var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
            await using var ctx = CloudFixture.Blazor(app);
            var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/workforce/settings");
            Click(cut, "button", "Add a site where I am now");
            cut.WaitForAssertion(() => Assert.Contains("Set to -26.1076, 28.0567", cut.Markup), Wait);
            Click(cut, "button", "Save settings");
            cut.WaitForAssertion(() => Assert.Contains("Settings saved", cut.Markup), Wait);

            var site = (await Call(app, api => api.GetSettingsAsync("shop-3"))).Sites.Single();
            Assert.Equal(("Hillside Security", -26.107612, 28.056701), (site.Name, site.Latitude, site.Longitude));
        }
        finally { Environment.SetEnvironmentVariable("BELVATO_LOCATION", null); }
    }
}
