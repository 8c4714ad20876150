// Stand-in for the cloud API's quotes: kept per shop, totalled from their lines, expired after their last day, sold by a sale that names them.
using belvaTo.Shared.Quotes;

namespace belvaTo.Stubs.CloudApi;

public static class QuoteRoutes
{
    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/shops/{shopId}/quotes", (string shopId, string? status, string? search, HttpContext ctx) => Api.WithShop(ctx, shopId, s =>
        {
            foreach (var q in s.Quotes.Where(q => q.Status == "Open" && q.ValidUntil.Date < DateTime.Today)) q.Status = "Expired";
            return Api.Ok(s.Quotes.Where(q => (status is null || q.Status == status) && (search is null
                    || q.Number.Contains(search, StringComparison.OrdinalIgnoreCase) || q.CustomerName.Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(q => q.CreatedAt).ToList());
        }));
        api.MapPost("/quotes", (SaveQuoteRequest req, HttpContext ctx) => Api.WithShop(ctx, req.ShopId, s =>
        {
            var quote = new QuoteDto
            {
                Id = Guid.NewGuid().ToString("N"), Number = $"Q-{s.Quotes.Count + 1:0000}", CreatedAt = DateTime.UtcNow, CreatedByName = ctx.User().FullName,
            };
            if (Apply(quote, req) is { } refused) return Api.Fail(refused);
            s.Quotes.Add(quote);
            return Api.Ok(quote);
        }));
        api.MapPut("/quotes/{id}", (string id, SaveQuoteRequest req, HttpContext ctx) => Api.WithItem(ctx, s => s.Quotes, q => q.Id == id, "Quote", (_, q) =>
            q.Status != "Open" ? Api.Fail($"{q.Number} is {QuoteStatus.Label(q.Status).ToLowerInvariant()} and can't be changed.")
            : Apply(q, req) is { } refused ? Api.Fail(refused) : Api.Ok(q)));
        api.MapPost("/quotes/{id}/cancel", (string id, HttpContext ctx) => Api.WithItem(ctx, s => s.Quotes, q => q.Id == id, "Quote", (_, q) =>
        {
            if (q.Status != "Open") return Api.Fail($"{q.Number} is {QuoteStatus.Label(q.Status).ToLowerInvariant()}.");
            q.Status = "Cancelled";
            return Api.Ok(q);
        }));
    }

    /// <summary>Takes the customer, dates and lines onto the quote and totals it, or says why not.</summary>
    private static string? Apply(QuoteDto q, SaveQuoteRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.CustomerName)) return "Who is the quote for?";
        if (req.Lines.Count == 0) return "A quote needs at least one line.";
        if (req.Lines.Any(l => l.Quantity <= 0 || l.UnitPrice < 0)) return "Each line needs a quantity above zero and a price.";
        if (req.ValidUntil.Date < DateTime.Today) return "The prices must hold until today or later.";
        (q.CustomerName, q.CustomerPhone, q.ValidUntil, q.Notes) = (req.CustomerName.Trim(), req.CustomerPhone, req.ValidUntil.Date, req.Notes);
        q.Lines = req.Lines;
        q.Total = req.Lines.Sum(l => l.LineTotal);
        return null;
    }

    /// <summary>A sale made from an open quote sells it.</summary>
    public static void Sold(ShopData s, string? quoteId, string transactionNumber)
    {
        if (s.Quotes.FirstOrDefault(q => q.Id == quoteId && q.Status == "Open") is not { } quote) return;
        quote.Status = "Accepted";
        quote.AcceptedTransactionNumber = transactionNumber;
    }
}
