// Stand-in for the cloud API's load-shedding feed: each shop's area schedule (stage and daily time slots, from appsettings.json); the status is the slot the clock is in now.
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class LoadSheddingRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/loadshedding/status", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var now = DateTime.Now;
            return Api.Ok(s.LoadShedding.Where(slot => slot.Start <= now.TimeOfDay && now.TimeOfDay < slot.End)
                .Select(slot => new LoadSheddingStatusDto { IsActive = true, Stage = slot.Stage, EndsAt = now.Date + slot.End }).ToList());
        }));
    }

    /// <summary>Reads the shop's schedule: each slot a stage and its daily start and end ("HH:mm").</summary>
    public static void Seed(ShopData shop, IConfigurationSection slots)
    {
        foreach (var slot in slots.GetChildren())
            shop.LoadShedding.Add((int.Parse(slot["Stage"]!), TimeSpan.Parse(slot["Start"]!), TimeSpan.Parse(slot["End"]!)));
    }
}
