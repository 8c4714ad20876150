// Stand-in for the cloud API's laundry routes: the shop's stored orders.
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class LaundryRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/laundry/orders", (string shopId, string? customerId, int? page, int? pageSize, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var rows = s.LaundryOrders.Where(o => customerId is null || o.CustomerId == customerId).OrderByDescending(o => o.ReceivedAt).ToList();
            int p = Math.Max(0, page ?? 0), size = Math.Clamp(pageSize ?? 50, 1, 500);
            return Api.Ok(new PagedResult<LaundryOrderDto> { Items = rows.Skip(p * size).Take(size).ToList(), TotalCount = rows.Count, Page = p, PageSize = size });
        }));
    }
}
