/*
 * Exercises the admin app's workforce screens against the cloud fixture: the times home,
 * attendance entries and their review flags, clocking photos, WhatsApp clockings, leave and
 * workforce settings. Most tests sign in as the seed's times-only shop, shop-3, while the leave
 * test uses the default sign-in on shop-1. Setup and checks go through IWorkforceApi via Call, or
 * straight to the fixture's store under its Gate lock, while the UI is driven with polling
 * assertions. Several tests undo what they change in a finally block: the open clocking, the
 * shop's workforce entry and the location variable.
 */
using System.Net;
using System.Net.Http.Json;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>
/// The admin's workforce jobs against the stand-in: the times home, time entries, leave, loans and
/// the workforce settings. Hillside Security is the seed's times-only shop.
/// </summary>
[Collection("cloud")]
public sealed class WorkforceTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for each polling assertion; screens and the store update asynchronously after a
    /// click.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Resolves the API in a fresh scope of the given app and awaits the call. It fails the test
    /// with the response message unless the call succeeded, so callers get Data directly.
    /// </summary>
    private static async Task<T> Call<T>(MauiApp app, Func<IWorkforceApi, Task<ApiResponse<T>>> call)
    {
        using var scope = app.Services.CreateScope();
        var res = await call(scope.ServiceProvider.GetRequiredService<IWorkforceApi>());
        Assert.True(res.Success, res.Message);
        return res.Data!;
    }

    /// <summary>
    /// Matches on the start of the trimmed text, so a button whose text continues after the label
    /// still matches. The lookup sits inside the retry, so a button not yet rendered is waited for.
    /// </summary>
    private static void Click(IRenderedComponent<AdminRoot> cut, string selector, string text) =>
        cut.WaitForAssertion(() => cut.FindAll(selector).First(b => b.TextContent.Trim().StartsWith(text)).Click(), Wait);

    /// <summary>
    /// Returns the input or textarea under the open dialog's first control whose label text matches
    /// exactly. If nothing matches yet First throws, which is why callers wrap it in
    /// WaitForAssertion.
    /// </summary>
    private static AngleSharp.Dom.IElement Field(IRenderedComponent<AdminRoot> cut, string label) =>
        cut.FindAll(".mud-dialog .mud-input-control").First(c => c.QuerySelector("label")?.TextContent.Trim() == label).QuerySelector("input, textarea")!;

    [Fact]
    public async Task The_times_home_of_a_times_only_shop_shows_who_clocked_in_at_the_kiosk()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        // Each request gets a new random id, so the clock-in and the clock-out are two distinct
        // requests for the same employee code and PIN.
        KioskClockRequest Clock(ClockAction action) => new("shop-3", "3002", "1111", action, "test-kiosk", Guid.NewGuid().ToString("N"), DateTime.UtcNow);
        await Call(app, api => api.KioskClockAsync(Clock(ClockAction.ClockIn)));
        // The clock-in is undone in finally so the employee is not left clocked in for other
        // tests.
        try
        {
            await using var ctx = CloudFixture.Blazor(app);
            var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
            cut.WaitForAssertion(() =>
            {
                Assert.Contains("Your team today", cut.Markup);
                // Exactly one team row must name the employee, and it must read "In since" after
                // the kiosk clock-in.
                Assert.Contains("In since", cut.FindAll(".th-row").Single(r => r.TextContent.Contains("Thabo Nkosi")).TextContent);
            }, Wait);
        }
        finally { await Call(app, api => api.KioskClockAsync(Clock(ClockAction.ClockOut))); }
    }

    [Fact]
    public async Task On_attendance_a_manager_adds_an_entry_with_a_reason_and_fixing_a_flagged_one_approves_it()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        var ayanda = (await Call(app, api => api.GetEmployeesAsync("shop-3"))).Single(e => e.DisplayName == "Ayanda Zungu");
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/");
        // The In now tile opens a view offering Add entry, which is waited for until enabled.
        Click(cut, "button.th-kpi", "In now");

        cut.WaitForAssertion(() => cut.FindAll("button").First(b => b.TextContent.Trim() == "Add entry" && !b.HasAttribute("disabled")).Click(), Wait);
        PayrollTests.Pick(cut, "Employee", "Ayanda Zungu");
        // Without a reason the entry can't be saved.
        cut.WaitForAssertion(() => Assert.True(cut.FindAll(".mud-dialog button").Single(b => b.TextContent.Contains("Add entry")).HasAttribute("disabled")), Wait);
        // The reason is set once the dialog field exists, which enables Add entry.
        cut.WaitForAssertion(() => Field(cut, "Reason").Change("Forgot to clock in"), Wait);
        Click(cut, ".mud-dialog button", "Add entry");
        TimeEntryDto entry = null!;
        // The store is read under its Gate lock inside the retry, because the save completes
        // asynchronously after the click.
        cut.WaitForAssertion(() => { lock (cloud.Store.Gate) entry = cloud.Store.Shops["shop-3"].TimeEntries.Single(e => e.EmployeeId == ayanda.Id); }, Wait);
        // With no times entered, the saved entry must run from 08:00 to 17:00 local time today
        // once converted back from UTC.
        Assert.Equal((DateTime.Today.AddHours(8), DateTime.Today.AddHours(17)), (entry.ClockIn.ToLocalTime(), entry.ClockOut!.Value.ToLocalTime()));

        // A second entry over the same hours, with a paid break, is flagged for review, and listed first.
        var paidBreak = new BreakPeriodDto { Start = entry.ClockIn.AddHours(2), End = entry.ClockIn.AddHours(2.25), Paid = true };
        // This entry runs from one to three hours after the first one's start, so it overlaps and
        // should be flagged Duplicate. Its paid break starts two hours in and lasts 0.25 h, which
        // is 15 minutes.
        var overlap = await Call(app, api => api.AddManualEntryAsync(new ManualEntryRequest("shop-3", ayanda.Id,
            entry.ClockIn.AddHours(1), entry.ClockIn.AddHours(3), null, null, "Second shift", [paidBreak])));
        // Going home again refreshes the tiles so the new flag is counted under Needs review.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/"));
        Click(cut, "button.th-kpi", "Needs review");
        // The flagged entry is expected in the first table row.
        cut.WaitForAssertion(() => Assert.Contains("Duplicate", cut.Find("tbody tr").TextContent), Wait);
        cut.Find("tbody tr").QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Fix").Click();
        cut.WaitForAssertion(() => Assert.Contains("Duplicate", cut.Find(".mud-dialog .mud-alert").TextContent), Wait);
        cut.WaitForAssertion(() => Field(cut, "Reason").Change("Checked with Ayanda: she did both"), Wait);
        Click(cut, ".mud-dialog button", "Save & approve");
        cut.WaitForAssertion(() => Assert.DoesNotContain("Duplicate", cut.Find("tbody").TextContent), Wait);
        // After Save & approve, every exception must carry a resolved time, the manager's edit
        // must be recorded as its own exception, and the single paid break must survive unchanged.
        lock (cloud.Store.Gate)
        {
            var saved = cloud.Store.Shops["shop-3"].TimeEntries.Single(e => e.Id == overlap.Id);
            Assert.All(saved.Exceptions, x => Assert.NotNull(x.ResolvedAt));
            Assert.Contains(saved.Exceptions, x => x.Type == AttendanceExceptionType.EditedByManager);
            Assert.Equal((paidBreak.Start, true), (Assert.Single(saved.Breaks).Start, saved.Breaks[0].Paid));
        }
    }

    [Fact]
    public async Task A_clocking_selfie_is_shown_with_its_distance_from_the_site()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        // A clocking that came on WhatsApp with a selfie (the shop's WhatsApp is not connected here).
        lock (cloud.Store.Gate)
        {
            var shop = cloud.Store.Shops["shop-3"];
            // The photo and the entry are written straight into the store. The clock-out point
            // names a photo id that was never stored, which must produce the missing-photo
            // message.
            shop.ClockPhotos["selfie-1"] = new ClockPhotoDto { ContentType = "image/png", Base64 = "iVBORw0KGgo=", ReceivedAt = DateTime.UtcNow };
            shop.TimeEntries.Add(new TimeEntryDto
            {
                Id = "e1", EmployeeName = "Selfie Sender", WorkDate = DateTime.Today.ToString("yyyy-MM-dd"), ClockIn = DateTime.UtcNow.AddHours(-2), ClockOut = DateTime.UtcNow.AddHours(-1),
                ClockInLocation = new GeoPointDto(-26.1, 28.05) { PhotoId = "selfie-1", DistanceToSiteMetres = 12.6 },
                ClockOutLocation = new GeoPointDto(-26.1, 28.05) { PhotoId = "gone" },
            });
        }
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/attendance");
        cut.WaitForAssertion(() => cut.FindAll("tbody tr").Single(r => r.TextContent.Contains("Selfie Sender")).QuerySelectorAll("button").Single(b => b.TextContent.Trim() == "Photos").Click(), Wait);
        cut.WaitForAssertion(() =>
        {
            // The image source must be a data URL built from the stored content type and base64
            // text.
            Assert.Equal("data:image/png;base64,iVBORw0KGgo=", cut.Find(".mud-dialog img.cp-img").GetAttribute("src"));
            // 12.6 metres is shown rounded to the nearest metre, 13.
            Assert.Contains("13 m from the site", cut.Find(".mud-dialog").TextContent);
            Assert.Contains("Photo not found.", cut.Find(".mud-dialog").TextContent);
        }, Wait);
    }

    [Fact]
    public async Task A_clocking_sent_on_WhatsApp_with_a_selfie_shows_on_attendance_and_one_without_or_from_a_stranger_is_refused()
    {
        var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Address) };
        // Posts a clocking to the shop's WhatsApp webhook at a fixed latitude. The default
        // longitude lies 0.0005° east of the site set below.
        Task<HttpResponseMessage> Send(string from, object? selfie, double longitude = 28.0505) =>
            http.PostAsJsonAsync("/webhooks/whatsapp/shop-3/clockings", new { from, latitude = -26.1, longitude, selfie });
        var selfie = new { contentType = "image/png", base64 = "iVBORw0KGgo=" };
        var settings = await Call(app, api => api.GetSettingsAsync("shop-3"));
        // The finally clears the shop's Workforce entry in the store once the test ends, pass or
        // fail.
        try
        {
            // Before the settings allow WhatsApp clocking, even a complete message must be
            // refused.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send("27821110002", selfie)).StatusCode); // the settings take none yet
            settings.Sites = [new WorkSiteDto { Name = "Gate", Latitude = -26.1, Longitude = 28.05 }];
            settings.Clocking.AllowWhatsAppClocking = settings.Clocking.RequireWhatsAppSelfie = true;
            // Block mode is set, and the far point below must then be refused.
            settings.Clocking.GeofenceMode = GeofenceMode.Block;
            await Call(app, api => api.SaveSettingsAsync(settings));
            // A clocking without a selfie, one from an unknown number, and one 0.01° of longitude
            // away must each be refused. At this latitude that last distance is about 111 320 ×
            // 0.898 × 0.01 ≈ 1 000 m.
            Assert.Equal(HttpStatusCode.BadRequest, (await Send("27821110002", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Send("27829999999", selfie)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await Send("27821110002", selfie, 28.06)).StatusCode); // a kilometre off
            // Thabo clocks in, then out.
            (await Send("27821110002", selfie)).EnsureSuccessStatusCode();
            (await Send("+27 82 111 0002", selfie)).EnsureSuccessStatusCode();
            await using var ctx = CloudFixture.Blazor(app);
            var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/attendance");
            cut.WaitForAssertion(() => cut.FindAll("tbody tr button").First(b => b.TextContent.Trim() == "Photos" && b.Closest("tr")!.TextContent.Contains("Thabo Nkosi")).Click(), Wait);
            cut.WaitForAssertion(() =>
            {
                // Both clockings carry the selfie. The default point is 111 320 × 0.898 × 0.0005 ≈
                // 50 m from the site.
                Assert.All(cut.FindAll(".mud-dialog img.cp-img"), i => Assert.Equal("data:image/png;base64,iVBORw0KGgo=", i.GetAttribute("src")));
                Assert.Equal(2, cut.FindAll(".mud-dialog img.cp-img").Count);
                Assert.Contains("50 m from the site", cut.Find(".mud-dialog").TextContent);
            }, Wait);
        }
        finally { lock (cloud.Store.Gate) cloud.Store.Shops["shop-3"].Workforce = null; }
    }

    [Fact]
    public async Task Leave_waiting_is_approved_and_a_second_request_past_the_balance_is_refused()
    {
        // The default sign-in is used here, and the final store check reads shop-1.
        var app = await cloud.AdminSignedInAsync();
        await using var ctx = CloudFixture.Blazor(app);
        var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/leave");
        // Acts on the employee's balance row, told apart from request rows by its Adjust button.
        void OnLerato(string button) => cut.WaitForAssertion(() => cut.FindAll("tr").First(r => r.TextContent.Contains("Lerato Khumalo") && r.TextContent.Contains("Adjust"))
            .QuerySelectorAll("button").First(b => b.TextContent.Trim() == button).Click(), Wait);

        OnLerato("Adjust");
        // Three days are added to the balance before any request.
        cut.WaitForAssertion(() => Field(cut, "Days (+ / −)").Change("3"), Wait);
        cut.WaitForAssertion(() => Field(cut, "Note").Input("Opening balance from the old system"), Wait);
        Click(cut, ".mud-dialog button", "Adjust");
        // Two requests of two days each fit the balance while they wait.
        for (var i = 0; i < 2; i++)
        {
            // Each pass waits for the previous dialog to close before opening the next.
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".mud-dialog")), Wait);
            OnLerato("Leave");
            cut.WaitForAssertion(() => Field(cut, "Working days").Change("2"), Wait);
            Click(cut, ".mud-dialog button", "Save as pending");
        }
        // Pending requests are the rows with a Decline button; index 0 is the first one listed.
        AngleSharp.Dom.IElement Waiting(int i) => cut.FindAll("tr").Where(r => r.TextContent.Contains("Lerato Khumalo") && r.TextContent.Contains("Decline")).ElementAt(i);
        // Waits until both pending requests are listed.
        cut.WaitForAssertion(() => Waiting(1), Wait);
        // Approving the first request uses 2 of the 3 days, leaving 1.
        await cut.InvokeAsync(() => Waiting(0).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Approve").Click());
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll("tr"), r => r.TextContent.Contains("Lerato Khumalo") && r.TextContent.Contains("Decline")), Wait);
        // The second request asks for 2 days with 1 left, so approval must be refused with the
        // balance message.
        await cut.InvokeAsync(() => Waiting(0).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Approve").Click());
        cut.WaitForAssertion(() => Assert.Contains("day(s) of annual leave left, and this asks for 2.", cut.Markup), Wait);
        // The last two 2-day requests, in order, must be one approved and one still pending.
        lock (cloud.Store.Gate)
            Assert.Equal([LeaveRequestStatus.Approved, LeaveRequestStatus.Pending], cloud.Store.Shops["shop-1"].Leave
                .Where(l => l.Employee.Name == "Lerato Khumalo" && l.Days == 2).TakeLast(2).Select(l => l.Status));
    }

    [Fact]
    public async Task Workforce_settings_take_a_site_where_this_machine_is_and_keep_it()
    {
        // The screen takes its position from this variable here. It is cleared in finally so other
        // tests don't see it.
        Environment.SetEnvironmentVariable("BELVATO_LOCATION", "-26.107612,28.056701");
        try
        {
            var app = await cloud.AdminSignedInAsync("hillside", "hillside-pass");
            await using var ctx = CloudFixture.Blazor(app);
            var cut = CloudFixture.Open<AdminRoot>(ctx, "/admin/workforce/settings");
            Click(cut, "button", "Add a site where I am now");
            // The shown position is the variable's value rounded to four decimal places.
            cut.WaitForAssertion(() => Assert.Contains("Set to -26.1076, 28.0567", cut.Markup), Wait);
            Click(cut, "button", "Save settings");
            cut.WaitForAssertion(() => Assert.Contains("Settings saved", cut.Markup), Wait);

            // Reading the settings back through the API shows the single site kept full precision
            // and took the shop's name.
            var site = (await Call(app, api => api.GetSettingsAsync("shop-3"))).Sites.Single();
            Assert.Equal(("Hillside Security", -26.107612, 28.056701), (site.Name, site.Latitude, site.Longitude));
        }
        finally { Environment.SetEnvironmentVariable("BELVATO_LOCATION", null); }
    }
}
