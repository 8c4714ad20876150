// Stand-in for the cloud API's laundry routes: the shop's stored orders, priced from its services, their payments and stages, and the stage messages sent.
using System.Globalization;
using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class LaundryRoutes
{
    /// <summary>The services appsettings.json names for the shop.</summary>
    public static void Seed(ShopData shop, IConfigurationSection services)
    {
        foreach (var svc in services.GetChildren())
            if (svc.Get<LaundryServiceDto>() is { } s) { s.Id = Guid.NewGuid().ToString("N"); shop.LaundryServices.Add(s); }
    }

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/laundry/orders", (string shopId, string? customerId, int? page, int? pageSize, string? status, string? search,
            bool? overdueOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var rows = s.LaundryOrders.Where(o => (customerId is null || o.CustomerId == customerId)
                    && (status is null || (status == "open" ? o.IsOpen : o.Status.Equals(status, StringComparison.OrdinalIgnoreCase)))
                    && (overdueOnly != true || o.Overdue) && (search is null || Matches(o, search)))
                .OrderByDescending(o => o.ReceivedAt).ToList();
            int p = Math.Max(0, page ?? 0), size = Math.Clamp(pageSize ?? 50, 1, 500);
            return Api.Ok(new PagedResult<LaundryOrderDto> { Items = rows.Skip(p * size).Take(size).ToList(), TotalCount = rows.Count, Page = p, PageSize = size });
        }));
        api.MapGet("/shops/{shopId}/laundry/summary", (string shopId, DateOnly from, DateOnly to, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            bool InPeriod(DateTime at) => DateOnly.FromDateTime(at.ToLocalTime()) is var d && d >= from && d <= to;
            return Api.Ok(new LaundrySummaryDto
            {
                InProgress = s.LaundryOrders.Count(o => o.IsOpen && !o.IsReady),
                Ready = s.LaundryOrders.Count(o => o.IsReady),
                Overdue = s.LaundryOrders.Count(o => o.Overdue),
                ReceivedInPeriod = s.LaundryOrders.Count(o => InPeriod(o.ReceivedAt)),
                CollectedInPeriod = s.LaundryOrders.Count(o => o.Status == "Collected" && o.CollectedAt is { } at && InPeriod(at)),
            });
        }));
        api.MapGet("/shops/{shopId}/laundry/orders/{id}", (string shopId, string id, HttpContext ctx) =>
            WithOrder(ctx, shopId, id, (_, o) => Api.Ok(o)));

        api.MapGet("/shops/{shopId}/laundry/services", (string shopId, bool? activeOnly, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
            Api.Ok(s.LaundryServices.Where(v => activeOnly != true || v.Active).ToList())));

        api.MapPost("/shops/{shopId}/laundry/orders", (string shopId, LaundryCreateInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (s.LaundryOperations.TryGetValue(input.OperationId, out var done)) return Api.Ok(s.LaundryOrders.First(o => o.Id == done));
            if (s.Customers.FirstOrDefault(c => c.Id == input.CustomerId) is not { } customer) return Api.NotFound("Customer");
            if (input.Lines.Count == 0) return Api.Fail("Add at least one item.");
            var lines = new List<LaundryLineDto>();
            foreach (var l in input.Lines)
            {
                if (s.LaundryServices.FirstOrDefault(v => v.Id == l.ServiceId && v.Active) is not { } svc) return Api.NotFound("Laundry service");
                if (l.Quantity <= 0) return Api.Fail($"Give a quantity for {svc.Name}.");
                lines.Add(new LaundryLineDto
                {
                    Name = svc.Name, Notes = l.Notes, Kg = svc.PerKg ? l.Quantity : null,
                    Pieces = svc.PerKg ? Math.Max(1, l.Pieces ?? 1) : (int)Math.Ceiling(l.Quantity),
                    Price = Round(svc.Price * l.Quantity),
                });
            }
            var total = lines.Sum(l => l.Price) - Math.Max(0, input.Discount);
            if (total < 0) return Api.Fail("The discount is more than the order.");
            if (input.Deposit is { } dep && (dep.Amount <= 0 || dep.Amount > total)) return Api.Fail("A deposit is more than nothing and at most the total.");
            var order = new LaundryOrderDto
            {
                Id = Guid.NewGuid().ToString("N"),
                OrderNumber = $"L-{s.LaundryOrders.Count + 1:000000}",
                CustomerId = customer.Id,
                CustomerName = $"{customer.FirstName} {customer.LastName}".Trim(),
                CustomerPhone = customer.Phone,
                Status = LaundryStages.Flow[0],
                Lines = lines,
                ReceivedAt = DateTime.UtcNow,
                DueAt = input.DueAt,
                Total = total,
                Balance = total,
            };
            if (input.Deposit is { } deposit) Take(s, order, deposit);
            s.LaundryOrders.Add(order);
            s.LaundryOperations[input.OperationId] = order.Id;
            Notify(s, order);
            return Api.Ok(order);
        }));

        api.MapPost("/shops/{shopId}/laundry/orders/{id}/advance", (string shopId, string id, HttpContext ctx) => WithOrder(ctx, shopId, id, (s, o) =>
        {
            if (LaundryStages.Next(o.Status) is not { } next)
                return Api.Fail(o.IsReady ? "The order is ready: it moves on when the customer collects it." : $"The order is {o.Status.ToLowerInvariant()}.");
            o.Status = next;
            Notify(s, o);
            return Api.Ok(o);
        }));

        api.MapPost("/shops/{shopId}/laundry/orders/{id}/payments", (string shopId, string id, LaundryPaymentInput? input, HttpContext ctx) => WithOrder(ctx, shopId, id, (s, o) =>
        {
            if (input is null || input.Amount <= 0) return Api.Fail("Enter the amount paid.");
            if (s.LaundryOperations.ContainsKey(input.OperationId)) return Api.Ok(o);
            if (!o.IsOpen) return Api.Fail($"The order is {o.Status.ToLowerInvariant()}.");
            if (input.Amount > o.Balance) return Api.Fail($"That is more than the {Amount(s, o.Balance)} owing.");
            Take(s, o, input);
            s.LaundryOperations[input.OperationId] = o.Id;
            return Api.Ok(o);
        }));

        api.MapPost("/shops/{shopId}/laundry/orders/{id}/collect", (string shopId, string id, LaundryCollectInput input, HttpContext ctx) => WithOrder(ctx, shopId, id, (s, o) =>
        {
            if (s.LaundryOperations.ContainsKey(input.OperationId)) return Api.Ok(o);
            if (!o.IsReady) return Api.Fail($"The order is {o.Status.ToLowerInvariant()}, not ready to collect.");
            var given = new string(input.CheckValue.Where(char.IsDigit).ToArray());
            var ok = input.Check == "phone"
                ? given.Length == 4 && (o.CustomerPhone ?? "").EndsWith(given)
                : given.Length > 0 && int.TryParse(given, out var n) && $"L-{n:000000}" == o.OrderNumber;
            if (!ok) return Api.Fail(input.Check == "phone" ? "Those aren't the last 4 digits of the customer's phone." : "That isn't this order's ticket number.");
            if (o.Balance > 0 && input.Payment?.Amount != o.Balance) return Api.Fail($"Take the {Amount(s, o.Balance)} owing first.");
            if (input.Payment is { } pay) Take(s, o, pay);
            o.Status = "Collected";
            o.CollectedAt = DateTime.UtcNow;
            o.CollectedBy = input.CollectedBy ?? o.CustomerName;
            s.LaundryOperations[input.OperationId] = o.Id;
            Notify(s, o);
            return Api.Ok(o);
        }));

        api.MapPost("/shops/{shopId}/laundry/orders/{id}/cancel", (string shopId, string id, LaundryCancelInput input, HttpContext ctx) => WithOrder(ctx, shopId, id, (s, o) =>
        {
            if (s.LaundryOperations.ContainsKey(input.OperationId)) return Api.Ok(o);
            if (string.IsNullOrWhiteSpace(input.Reason)) return Api.Fail("Say why the order is cancelled.");
            if (!o.IsOpen) return Api.Fail($"The order is {o.Status.ToLowerInvariant()}.");
            // What was paid goes back the way it was paid.
            foreach (var paid in o.Payments.Where(p => !p.IsRefund).GroupBy(p => input.RefundMethod ?? p.Method).ToList())
            {
                o.Payments.Add(new LaundryPaymentDto { Amount = paid.Sum(p => p.Amount), Method = paid.Key, IsRefund = true, At = DateTime.UtcNow });
                ShiftRoutes.TakeCash(s, paid.Key, input.DrawerId, -paid.Sum(p => p.Amount));
            }
            o.AmountPaid = 0;
            o.Balance = 0;
            o.Status = "Cancelled";
            o.CancelReason = input.Reason.Trim();
            s.LaundryOperations[input.OperationId] = o.Id;
            Notify(s, o);
            return Api.Ok(o);
        }));

        api.MapGet("/shops/{shopId}/laundry/messages", (string shopId, HttpContext ctx) => Api.WithShop(ctx, shopId, s => Api.Ok(Messages(s))));
        api.MapPut("/shops/{shopId}/laundry/messages", (string shopId, LaundryMessagesInput input, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            if (ctx.User().Role is not ("Owner" or "Manager" or "Operator")) return Api.Fail("Only a manager can change these.", StatusCodes.Status403Forbidden);
            var stages = Stages();
            s.LaundryNotifyOn = [.. stages.Select(x => x.Key).Where(k => input.NotifyOn.Contains(k, StringComparer.OrdinalIgnoreCase))];
            s.LaundryTemplate = string.IsNullOrWhiteSpace(input.WhatsAppTemplate) ? null : input.WhatsAppTemplate.Trim();
            return Api.Ok(Messages(s));
        }));
    }

    private static IResult WithOrder(HttpContext ctx, string shopId, string id, Func<ShopData, LaundryOrderDto, IResult> act) => Api.WithShop(ctx, shopId, s =>
        s.LaundryOrders.FirstOrDefault(o => o.Id == id) is { } o ? act(s, o) : Api.NotFound("Laundry order"));

    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>The ticket number, the customer's name, or a part of their phone (3 digits or more).</summary>
    private static bool Matches(LaundryOrderDto o, string search) =>
        o.OrderNumber.Contains(search, StringComparison.OrdinalIgnoreCase) || (o.CustomerName ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
        || PhoneNumbers.Matches(o.CustomerPhone, search);

    private static string Amount(ShopData s, decimal v) => s.Locale.CurrencySymbol + v.ToString("0.00", CultureInfo.InvariantCulture);

    private static void Take(ShopData s, LaundryOrderDto o, LaundryPaymentInput pay)
    {
        ShiftRoutes.TakeCash(s, pay.Method, pay.DrawerId, pay.Amount);
        o.Payments.Add(new LaundryPaymentDto { Amount = pay.Amount, Method = pay.Method, Reference = pay.Reference, At = DateTime.UtcNow });
        o.AmountPaid += pay.Amount;
        o.Balance = o.Total - o.AmountPaid;
    }

    private static List<LaundryStageDto> Stages() => [.. LaundryStages.Flow.Append("Collected").Append("Cancelled").Select(k => new LaundryStageDto(k, LaundryStages.Label(k)))];

    private static LaundryMessagesDto Messages(ShopData s) => new()
    {
        Stages = Stages(),
        NotifyOn = [.. s.LaundryNotifyOn],
        WhatsAppTemplate = s.LaundryTemplate,
        TemplateExample = "Hi {{1}}, {{2}} here: your laundry {{3}} — {{4}}",
    };

    /// <summary>
    /// Records the stage message where the shop has the order's stage on: on WhatsApp with an approved template and a phone,
    /// else by email where the customer gave one.
    /// </summary>
    private static void Notify(ShopData s, LaundryOrderDto o)
    {
        if (!s.LaundryNotifyOn.Contains(o.Status, StringComparer.OrdinalIgnoreCase)) return;
        var customer = s.Customers.FirstOrDefault(c => c.Id == o.CustomerId);
        var channel = s.LaundryTemplate is not null && !string.IsNullOrEmpty(o.CustomerPhone) ? "WhatsApp"
            : !string.IsNullOrEmpty(customer?.Email) ? "Email" : null;
        if (channel is null) return;
        var update = o.Status switch
        {
            "Ready" => "it's ready for collection." + (o.Balance > 0 ? $" Balance to pay: {Amount(s, o.Balance)}." : ""),
            "Cancelled" => "it was cancelled: " + o.CancelReason,
            _ => "it's " + LaundryStages.Label(o.Status).ToLowerInvariant() + ".",
        };
        o.Messages.Add(new LaundryMessageDto(o.Status, channel, $"Hi {customer?.FirstName}, {s.Name}: your laundry {o.OrderNumber} — {update}", DateTime.UtcNow));
    }
}
