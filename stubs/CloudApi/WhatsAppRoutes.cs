// Stand-in for the shop's WhatsApp line: the messaging provider posts a customer's order here, and it joins the shop's orders
// (told to its screens and tills as any new order is); and a staff member's clocking, their location with a selfie.
using belvaTo.Shared.Models.DTOs;
using belvaTo.Shared.Services.Interfaces;

namespace belvaTo.Stubs.CloudApi;

/// <summary>An order as a customer sends it on WhatsApp: who, and how many of which product.</summary>
public sealed record IncomingWhatsAppOrder(string From, string? Name, List<IncomingWhatsAppLine> Lines);

public sealed record IncomingWhatsAppLine(string ProductId, int Quantity);

/// <summary>A clocking as a staff member sends it on WhatsApp: their phone, their current location and a selfie.</summary>
public sealed record IncomingWhatsAppClocking(string From, double Latitude, double Longitude, ClockPhotoDto? Selfie);

public static class WhatsAppRoutes
{
    /// <summary>The provider's call for one incoming order, priced at the shop's prices; 400 for an order with nothing in it.</summary>
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/webhooks/whatsapp/{shopId}/orders", async (string shopId, IncomingWhatsAppOrder msg, Store store, ISmartDineHubNotifier screens, ShopEvents tills) =>
        {
            SmartDineOrderDto order;
            lock (store.Gate)
            {
                if (!store.Shops.TryGetValue(shopId, out var s)) return Api.NotFound("Shop");
                var lines = msg.Lines.Where(l => l.Quantity > 0).Select(l => (Line: l, Product: s.Products.FirstOrDefault(p => p.Id == l.ProductId))).ToList();
                if (lines.Count == 0 || lines.Any(l => l.Product is null)) return Api.Fail("The order has no products the shop sells.");
                order = new SmartDineOrderDto
                {
                    Id = Guid.NewGuid().ToString("N"), OrderNumber = $"W{s.DineOrders.Count(o => o.OrderSource == "WhatsApp") + 1:0000}", OrderSource = "WhatsApp",
                    CustomerName = msg.Name, CustomerPhone = msg.From, PlacedAt = DateTime.UtcNow,
                    Items = lines.Select(l => new SmartDineItemDto
                    {
                        ProductId = l.Product!.Id, ProductName = l.Product.Name, Quantity = l.Line.Quantity, UnitPrice = l.Product.Price,
                        LineTotal = l.Product.Price * l.Line.Quantity,
                    }).ToList(),
                };
                order.TotalAmount = order.Items.Sum(i => i.LineTotal);
                s.DineOrders.Add(order);
            }
            await SmartDineRoutes.Tell(screens, tills, shopId, "order.created", order);
            return Api.Ok(order);
        });
        // The provider's call for one clocking: in, or out when the person is in; the entry keeps the point, its distance to
        // the nearest of the shop's sites and the selfie's id, and is flagged when outside that site's radius. 400 where the
        // times settings take no WhatsApp clockings, for a phone none of the shop's staff has, no selfie where the settings ask
        // for one, or a point outside the site where they refuse those.
        app.MapPost("/webhooks/whatsapp/{shopId}/clockings", (string shopId, IncomingWhatsAppClocking msg, Store store) =>
        {
            lock (store.Gate)
            {
                if (!store.Shops.TryGetValue(shopId, out var s)) return Api.NotFound("Shop");
                if (store.Users.FirstOrDefault(u => u.ShopId == s.Id && u.IsActive && u.Phone is not null && Digits(u.Phone) == Digits(msg.From)) is not { } who)
                    return Api.Fail("This phone is not on the shop's staff list.");
                var settings = WorkforceRoutes.Settings(s);
                if (!settings.Clocking.AllowWhatsAppClocking) return Api.Fail("This shop doesn't take clockings on WhatsApp.");
                var selfie = msg.Selfie is { Base64.Length: > 0 } ? msg.Selfie : null;
                if (selfie is null && settings.Clocking.RequireWhatsAppSelfie) return Api.Fail("Send a selfie with your location to clock in or out.");
                string? photoId = null;
                if (selfie is not null)
                {
                    selfie.ReceivedAt = DateTime.UtcNow;
                    s.ClockPhotos[photoId = Guid.NewGuid().ToString("N")] = selfie;
                }
                var site = settings.Sites.MinBy(x => Metres(msg.Latitude, msg.Longitude, x.Latitude, x.Longitude));
                double? metres = site is null ? null : Metres(msg.Latitude, msg.Longitude, site.Latitude, site.Longitude);
                var outside = metres > site?.RadiusMetres;
                if (outside && settings.Clocking.GeofenceMode == GeofenceMode.Block) return Api.Fail($"You are {metres:0} m from {site!.Name}: clock in or out at the site.");
                var open = BackOfficeRoutes.Status(s, who).OpenEntry;
                var result = BackOfficeRoutes.Clock(s, who, open is null ? ClockAction.ClockIn : ClockAction.ClockOut,
                    new GeoPointDto(msg.Latitude, msg.Longitude) { PhotoId = photoId, DistanceToSiteMetres = metres });
                if (outside) (open ?? s.TimeEntries[^1]).Exceptions.Add(new() { Type = AttendanceExceptionType.OutsideGeofence, Detail = $"{metres:0} m from {site!.Name}" });
                return result;
            }
        });
    }

    private static string Digits(string phone) => new(phone.Where(char.IsDigit).ToArray());

    /// <summary>Metres between two points on the earth (the haversine formula).</summary>
    private static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 6_371_000 * Math.Asin(Math.Sqrt(a));
    }
}
