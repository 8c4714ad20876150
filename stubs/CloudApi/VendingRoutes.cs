// Stand-in for the prepaid vending provider behind the cloud API: checks the phone or meter number, issues a voucher PIN or an
// electricity token worked out from the request, and records the money as a cash sale of the shop, in the cashier's open drawer.
using System.Security.Cryptography;
using System.Text;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Stubs.CloudApi;

public static class VendingRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/shops/{shopId}/vending/airtime", (string shopId, SellAirtimeRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var phone = new string(req.CustomerPhone.Where(char.IsDigit).ToArray());
            if (PhoneNumbers.ToInternational(req.CustomerPhone.StartsWith('0') || req.CustomerPhone.StartsWith('+') ? req.CustomerPhone : "0" + phone,
                    s.Locale.CountryIsoCode) is not { } number)
                return Api.Fail($"{req.CustomerPhone} isn't a phone number.");
            if (req.AmountRand <= 0) return Api.Fail("Choose an amount.");
            var sale = Sell(s, ctx, $"{req.Network} airtime {number}", req.AmountRand);
            return Api.Ok(new VendingSaleDto { ProviderReference = sale.Ref, VoucherPin = Digits($"{sale.Ref}|{req.Network}|{number}|{req.AmountRand}", 16) });
        }));

        api.MapPost("/shops/{shopId}/vending/electricity", (string shopId, SellElectricityRequest req, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            var meter = req.MeterNumber.Trim();
            if (!meter.All(char.IsDigit) || meter.Length is not (11 or 13)) return Api.Fail($"{req.MeterNumber} isn't a meter number: it has 11 or 13 digits.");
            if (req.AmountRand <= 0) return Api.Fail("Choose an amount.");
            var sale = Sell(s, ctx, $"Electricity meter {meter}", req.AmountRand);
            var token = Digits($"{sale.Ref}|{meter}|{req.AmountRand}", 20);
            return Api.Ok(new VendingSaleDto { ProviderReference = sale.Ref, ElectricityToken = string.Join(" ", token.Chunk(4).Select(c => new string(c))) });
        }));
    }

    /// <summary>The money taken: a completed cash sale of one line.</summary>
    private static (string Ref, TransactionDto Tx) Sell(ShopData s, HttpContext ctx, string what, decimal amount)
    {
        var drawer = ShiftRoutes.OpenDrawer(s, ctx.User().Id);
        var tx = new TransactionDto
        {
            Id = Guid.NewGuid().ToString("N"), ShopId = s.Id, TransactionNumber = $"T{s.Transactions.Count + 1:00000}", TransactionDate = DateTime.UtcNow,
            CashierId = ctx.User().Id, CashierName = ctx.User().FullName, DrawerSessionId = drawer?.Id, Status = "Completed", IsSynced = true, PaymentMethod = "Cash",
            Payments = [new PaymentDto { Method = "Cash", Amount = amount }], Subtotal = amount, TotalAmount = amount,
            Items = [new TransactionItemDto { Id = Guid.NewGuid().ToString("N"), ProductId = "vending", ProductName = what, Quantity = 1, UnitPrice = amount, LineTotal = amount }],
        };
        s.Transactions.Add(tx);
        if (drawer is not null) ShiftRoutes.CountSale(drawer, tx);
        var reference = "VND-" + tx.Id[..10].ToUpperInvariant();
        tx.Notes = "Vending " + reference;
        return (reference, tx);
    }

    /// <summary><paramref name="length"/> digits from a hash of <paramref name="text"/>.</summary>
    private static string Digits(string text, int length) =>
        string.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(text)).Select(b => (b % 10).ToString()))[..length];
}
