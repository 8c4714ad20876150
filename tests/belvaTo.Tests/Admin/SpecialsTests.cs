/*
 * Drives the admin app's specials page and recipe cost dialog through a rendered Blazor tree.
 * Before the UI steps, each test sends its records to the cloud through the sync API, the way a
 * device would. Each test signs in through the shared cloud fixture and adds a random
 * six-character tag to its names, so repeated runs in the shared collection don't collide. The UI
 * steps are retried until they pass or the 15-second limit runs out. The specials test then reads
 * the special and its audit trail back from the server, and the recipe test checks the costed
 * figures in the dialog's markup.
 */
using System.Text.Json;
using belvaTo.Admin.Shared.Features.Recipes.Dialogs;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.Http;
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;
using belvaTo.Shared.Specials;
using belvaTo.Stubs.CloudApi;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using AdminRoot = belvaTo.Admin.Mobile.Components.App;

namespace belvaTo.Tests.Admin;

/// <summary>The admin's specials and recipe costing against the stand-in.</summary>
[Collection("cloud")]
public sealed class SpecialsTests(CloudFixture cloud)
{
    /// <summary>
    /// Upper bound for each retried UI step; a step that still throws after 15 seconds fails the
    /// test.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>Sends records up the way a device's offline queue does.</summary>
    private static async Task PushAsync(MauiApp app, params (string Type, string Id, object Payload)[] records)
    {
        // A fresh scope gives the push its own ISyncApi instance from the signed-in app.
        using var scope = app.Services.CreateScope();
        // Each record becomes a "Create" change numbered 1, 2, 3… in argument order. Its payload
        // is serialized with its runtime type and the app's Refit JSON options, so every member of
        // the actual type is written.
        var changes = records.Select((r, i) => new SyncChangeDto(i + 1, r.Type, r.Id, "Create",
            JsonSerializer.Serialize(r.Payload, r.Payload.GetType(), RefitDefaults.Json), DateTime.UtcNow)).ToList();
        var res = await scope.ServiceProvider.GetRequiredService<ISyncApi>().PushAsync("shop-1", new SyncPushRequest("test-device", changes));
        // Every record must be accepted, so a refused record fails the test here rather than as a
        // confusing UI timeout later.
        Assert.Equal(records.Length, res.Data!.Accepted.Count);
    }

    [Fact]
    public async Task A_special_needs_a_product_then_runs_and_pauses()
    {
        var app = await cloud.AdminSignedInAsync();
        // The first six hex characters of a new Guid keep this run's product and special names
        // unique.
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Price 80 and cost 50. The special price of 65 set below gives the R15.00 saving checked
        // later.
        var product = new ProductDto { Id = "sp-" + tag, Name = "Antifreeze " + tag, SKU = "AF-" + tag, Price = 80m, CostPrice = 50m };
        await PushAsync(app, ("Product", product.Id, product));

        await using var ctx = CloudFixture.Blazor(app);
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo("/admin/specials");
        var cut = ctx.Render<AdminRoot>();
        // Act retries the step until it stops throwing or Wait runs out, which covers elements
        // that are not rendered yet.
        void Act(Action step) => cut.WaitForAssertion(step, Wait);
        // Matches the first button whose trimmed text equals the label exactly.
        AngleSharp.Dom.IElement Button(string text) => cut.FindAll("button").First(b => b.TextContent.Trim() == text);

        Act(() => Button("New special").Click());
        Act(() => cut.Find(".mud-dialog input[placeholder=\"e.g. Anti freeze special\"]").Input("Winter " + tag));
        // The special price input has no placeholder, so it is found by the label text of its
        // surrounding input control.
        Act(() => cut.FindAll(".mud-dialog input").First(i => i.Closest(".mud-input-control")!.TextContent.Contains("Special price")).Change("65"));

        // No product chosen: the server refuses and says why.
        Act(() => Button("Start special").Click());
        cut.WaitForAssertion(() => Assert.Contains("Choose at least one product.", cut.Markup), Wait);

        // Searches with "af" plus the tag, the lower-case form of the SKU prefix; the test expects
        // the product to turn up in the popover list.
        Act(() => cut.Find(".mud-dialog input[placeholder=\"Name, SKU or part number\"]").Input("af" + tag));
        Act(() => cut.FindAll(".mud-popover .mud-list-item").First(i => i.TextContent.Contains(product.Name)).Click());
        cut.WaitForAssertion(() => Assert.Contains("1 product changes", cut.Markup), Wait);
        // 80 − 65 = 15, shown as R15.00.
        Assert.Contains("R15.00", cut.Markup);

        Act(() => Button("Start special").Click());
        cut.WaitForAssertion(() => Assert.Contains("is on — every till uses the special price now", cut.Markup), Wait);
        // The special's row in the table must show it running.
        cut.WaitForAssertion(() => Assert.Contains("On now", cut.FindAll("tr").Single(r => r.TextContent.Contains("Winter " + tag)).TextContent), Wait);

        Act(() => cut.FindAll("tr").Single(r => r.TextContent.Contains("Winter " + tag)).QuerySelectorAll("button").First(b => b.TextContent.Trim() == "Pause").Click());
        cut.WaitForAssertion(() => Assert.Contains("Paused", cut.FindAll("tr").Single(r => r.TextContent.Contains("Winter " + tag)).TextContent), Wait);

        using var scope = app.Services.CreateScope();
        // Reads the special back through ISpecialsApi by its unique name, checking what the server
        // stored rather than what the page shows.
        var saved = (await scope.ServiceProvider.GetRequiredService<ISpecialsApi>().GetAllAsync("shop-1")).Data!.Single(s => s.Name == "Winter " + tag);
        Assert.Equal(SpecialPhase.Paused, saved.Phase);
        Assert.Equal([product.Id], saved.ProductIds);
        Assert.Equal(65m, saved.PromoPrice);
        // The audit entries come newest first: the pause, then the creation.
        Assert.Equal(["SpecialPaused", "SpecialCreated"], await CloudFixture.AuditedAsync(app, saved.Id));
    }

    [Fact]
    public async Task A_recipe_costs_its_lines_from_the_ingredients_cost_prices()
    {
        var app = await cloud.AdminSignedInAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var flour = new ProductDto { Id = "flour-" + tag, Name = "Flour " + tag, Price = 30m, CostPrice = 20m };
        var butter = new ProductDto { Id = "butter-" + tag, Name = "Butter " + tag, Price = 110m, CostPrice = 80m };
        var scone = new ProductDto { Id = "scone-" + tag, Name = "Scone " + tag, Price = 23m, CostPrice = 3m };
        var recipe = new StoredRecipe
        {
            Id = "recipe-" + tag, Name = "Scones " + tag, ProductId = scone.Id, Yield = 10, TargetMarginPercent = 70,
            Lines = [new() { ProductId = flour.Id, Quantity = 0.5m, Unit = "kg" }, new() { ProductId = butter.Id, Quantity = 0.25m, Unit = "kg" }],
        };
        // The three products and the recipe go up in one push, with the ingredients listed before
        // the recipe that refers to them.
        await PushAsync(app, ("Product", flour.Id, flour), ("Product", butter.Id, butter), ("Product", scone.Id, scone), ("Recipe", recipe.Id, recipe));

        await using var ctx = CloudFixture.Blazor(app);
        // Dialogs render inside MudDialogProvider, so the dialog opened below appears in this
        // component's markup.
        var cut = ctx.Render<MudDialogProvider>();
        // The dto carries no lines, so the ingredient names and line costs checked below must come
        // from the pushed recipe with the same Id.
        var dto = new RecipeDto { Id = recipe.Id, Name = recipe.Name, YieldUnit = "scone", TargetMarginPercent = 70, ProductPrice = scone.Price };
        // ShowAsync runs through cut.InvokeAsync so that it executes on the renderer's dispatcher.
        await cut.InvokeAsync(() => ctx.Services.GetRequiredService<IDialogService>().ShowAsync<RecipeCostDialog>(
            recipe.Name, new DialogParameters<RecipeCostDialog> { { x => x.Recipe, dto } }));

        // 0.5 kg × R20 + 0.25 kg × R80 = R30 for ten scones: R3 each; 70% margin → R10 excl., R11.50 with 15% VAT.
        cut.WaitForAssertion(() => Assert.Contains("R30.00", cut.Markup), Wait);
        Assert.Contains("Butter " + tag, cut.Markup);
        // The butter line costs 0.25 kg × R80 = R20.00; the flour line costs R10.00.
        Assert.Contains("R20.00", cut.Markup);
        Assert.Contains("R3.00", cut.Markup);
        Assert.Contains("R11.50", cut.Markup);
        // The current R23.00 includes 15% VAT, so it is R20.00 excl. With a R3.00 cost per scone,
        // (20 − 3) / 20 = 85%.
        Assert.Contains("currently R23.00 = 85% margin", cut.Markup);
        // Every ingredient has a cost price, so no line may report one missing.
        Assert.DoesNotContain("no cost price", cut.Markup);
    }
}
