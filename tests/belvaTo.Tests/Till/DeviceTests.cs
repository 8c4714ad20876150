/*
 * Tests the till app's device-facing parts: the voice parser on its own, and the load-shedding
 * banner and notification bell against the cloud fixture. The banner test replaces shop-1's
 * load-shedding slots in the fixture's store and restores them afterwards. The bell tests create
 * notices through the admin app's INoticeApi and look for them in the till: once with the notice
 * read at sign-in, and once delivered live after the till's SignalR hub has connected.
 */
using belvaTo.POS.Hybrid.Infrastructure;
using belvaTo.POS.Hybrid.Shared.Components;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Realtime;
using Microsoft.Extensions.DependencyInjection;
using TillRoot = belvaTo.POS.Hybrid.Components.App;

namespace belvaTo.Tests.Till;

/// <summary>The till's device-facing parts: the voice parser, the banners and the notification bell.</summary>
[Collection("cloud")]
public sealed class DeviceTests(CloudFixture cloud)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// The rows cover the en-ZA, af-ZA and zu-ZA locales, number words, a zero quantity, and a bare
    /// product name that becomes a search. "clear the bread" is a Cancel with no product query.
    /// </summary>
    [Theory]
    [InlineData("add two milk", "en-ZA", VoiceIntentType.AddItem, 2, "milk")]
    [InlineData("voeg drie brood", "af-ZA", VoiceIntentType.AddItem, 3, "brood")]
    [InlineData("add 0 bread", "en-ZA", VoiceIntentType.AddItem, 0, "bread")]
    [InlineData("total please", "en-ZA", VoiceIntentType.Checkout, null, null)]
    [InlineData("clear the bread", "en-ZA", VoiceIntentType.Cancel, null, null)]
    [InlineData("remove last item", "en-ZA", VoiceIntentType.RemoveLastItem, null, null)]
    [InlineData("vula idrawer", "zu-ZA", VoiceIntentType.OpenDrawer, null, null)]
    [InlineData("remove Sunlight soap", "en-ZA", VoiceIntentType.RemoveItem, null, "Sunlight soap")]
    [InlineData("Sunlight soap", "en-ZA", VoiceIntentType.SearchProduct, null, "Sunlight soap")]
    public void The_voice_parser_turns_a_phrase_into_its_intent(string phrase, string locale, VoiceIntentType type, int? qty, string? product)
    {
        // Parse's result is taken as non-null for every phrase in the rows.
        var intent = new VoiceIntentParser().Parse(phrase, locale)!;
        Assert.Equal(type, intent.IntentType);
        Assert.Equal(qty, intent.Quantity);
        Assert.Equal(product, intent.ProductQuery);
        // A zero quantity or a bare search is asked back before it acts.
        Assert.Equal(qty == 0 || type == VoiceIntentType.SearchProduct, intent.RequiresConfirmation);
    }

    [Fact]
    public async Task The_load_shedding_banner_shows_the_stage_while_the_areas_slot_runs()
    {
        var till = await cloud.TillSignedInAsync();
        // Load shedding is a South African feature: the shop's locale, as the till's shell reads it, says where it is.
        await till.Services.GetRequiredService<belvaTo.POS.Hybrid.Shared.Pos.ShopLocaleRefresher>().RefreshAsync();
        var slots = cloud.Store.Shops["shop-1"].LoadShedding;
        var now = DateTime.Now.TimeOfDay;
        // One stage-4 slot, as (stage, start, end), running from a minute ago to a minute from
        // now, so the current time falls inside it.
        var slot = (4, now - TimeSpan.FromMinutes(1), now + TimeSpan.FromMinutes(1));
        // The seeded slots are copied so the finally block can put them back for other tests.
        var seeded = slots.ToList();
        slots.Clear();
        slots.Add(slot);
        try
        {
            await using var ctx = CloudFixture.Blazor(till);
            var cut = ctx.Render<LoadSheddingBanner>();
            cut.WaitForAssertion(() => Assert.Contains("Load shedding — stage 4", cut.Markup), Wait);
            // The end time is shown as HH:mm of today's date plus the slot's end.
            Assert.Contains("ends " + (DateTime.Today + slot.Item3).ToString("HH:mm"), cut.Markup);
        }
        finally { slots.Clear(); slots.AddRange(seeded); }
    }

    [Fact]
    public async Task A_notice_sent_from_the_admin_app_shows_in_the_tills_bell()
    {
        var admin = await cloud.AdminSignedInAsync();
        // The notice is created before the till signs in, so the till gets it among the notices
        // read at sign-in.
        await admin.Services.GetRequiredService<INoticeApi>().CreateAsync(new CreateNoticeRequest("shop-1", "Bread", "Bell check: the bread van is late.", "urgent"));
        var till = await cloud.TillSignedInAsync();
        await using var ctx = CloudFixture.Blazor(till);
        var cut = CloudFixture.Open<TillRoot>(ctx, "/pos");
        // Waits until the bell counts at least one unread notice.
        cut.WaitForAssertion(() => Assert.True(till.Services.GetRequiredService<IPosNotificationCenter>().UnreadCount > 0), Wait);
        // Opens the bell's panel by setting the UI service's flag directly, so the notice's text
        // is rendered.
        till.Services.GetRequiredService<belvaTo.POS.Hybrid.Shared.Pos.PosUiService>().IsNotificationsOpen = true;
        cut.WaitForAssertion(() => Assert.Contains("Bell check: the bread van is late.", cut.Markup), Wait);
    }

    [Fact]
    public async Task A_notice_sent_while_the_cashier_is_signed_in_reaches_the_bell_live()
    {
        var admin = await cloud.AdminSignedInAsync();
        var till = await cloud.TillSignedInAsync();
        var hub = till.Services.GetRequiredService<belvaTo.POS.Hybrid.Infrastructure.SignalR.PosHubService>();
        var bell = till.Services.GetRequiredService<IPosNotificationCenter>();
        // Waits up to 100 × 200 ms = 20 s for the hub to connect.
        for (var i = 0; i < 100 && !hub.IsConnected; i++) await Task.Delay(200);
        // The notices at sign-in are read before the hub connects; give it a moment to join the shop.
        await Task.Delay(1000);

        await admin.Services.GetRequiredService<INoticeApi>().CreateAsync(new CreateNoticeRequest("shop-1", "Stock", "Live check: the milk is in.", "info"));
        // Polls the bell up to 50 × 200 ms = 10 s for the live notice to arrive.
        for (var i = 0; i < 50 && !(await bell.ListAsync(50)).Any(n => n.Body == "Live check: the milk is in."); i++) await Task.Delay(200);
        // The live message must be stored in the bell with the kind "notice".
        Assert.Contains(await bell.ListAsync(50), n => n.Body == "Live check: the milk is in." && n.Kind == "notice");
    }
}
