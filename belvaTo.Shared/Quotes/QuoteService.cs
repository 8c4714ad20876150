using belvaTo.Shared.Infrastructure.Api;
using belvaTo.Shared.Printing;

namespace belvaTo.Shared.Quotes;

/// <summary>Quotes given to customers, and turning one into a sale.</summary>
public sealed class QuoteService(IQuoteApi api)
{
    /// <summary>The shop's quotes in a status (null for all) matching a customer or number, or why they can't be read.</summary>
    public async Task<(List<QuoteDto> Items, string? Error)> ListAsync(string shopId, string? status, string? search)
    {
        var (items, error) = await ApiCalls.TryAsync(() => api.ListAsync(shopId, status, search));
        return (items ?? [], error);
    }

    /// <summary>Makes the quote, or saves an open one's changes when <paramref name="id"/> is given.</summary>
    public Task<(QuoteDto? Data, string? Error)> SaveAsync(string? id, SaveQuoteRequest request)
        => ApiCalls.TryAsync(() => id is null ? api.CreateAsync(request) : api.UpdateAsync(id, request));

    public Task<(QuoteDto? Data, string? Error)> CancelAsync(string id) => ApiCalls.TryAsync(() => api.CancelAsync(id));

    /// <summary>The quote as plain text <paramref name="width"/> characters wide: the one document that is sent or saved.</summary>
    public static string ToText(QuoteDto q, string shopName, int width)
    {
        string Row(string left, string right) => SlipText.Row(left, right, width);
        var rule = new string('-', width);
        var lines = new List<string> { shopName, "QUOTE " + q.Number, "For " + q.CustomerName, "Holds until " + q.ValidUntil.ToString("d MMM yyyy"), rule };
        lines.AddRange(q.Lines.Select(l => Row($"{l.Quantity} x {l.Name}", Infrastructure.State.Money.F(l.LineTotal))));
        lines.Add(rule);
        lines.Add(Row("TOTAL", Infrastructure.State.Money.F(q.Total)));
        if (!string.IsNullOrWhiteSpace(q.Notes)) lines.Add(q.Notes.Trim());
        return string.Join("\n", lines);
    }
}
