/*
 * Builds print layouts for a customer-account payment slip, and for a laundry order's job ticket
 * plus one tag per piece. Each builder returns PrintLine values made of text, an optional
 * right-hand column, alignment and emphasis. AccountPaymentPrint.Text turns the slip into plain
 * text by laying each line out to the printer's column count and joining the lines with newlines.
 * Amounts are formatted through Money.F, and times are converted to local time before formatting.
 */
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Printing;

/// <summary>A payment received on a customer's account, as its slip shows it.</summary>
public sealed record AccountPaymentSlip(string Title, string Reference, string CustomerName, string? Phone, decimal Amount,
    string Method, decimal BalanceAfter, DateTime At, string? CashierName);

/// <summary>The account-payment slip as lines and as text.</summary>
public static class AccountPaymentPrint
{
    public static IReadOnlyList<PrintLine> Slip(AccountPaymentSlip s, string shopName, ShopLocaleDto locale, int columns) =>
    [
        new(shopName, Align: PrintAlign.Center, Bold: true, Large: true),
        new(s.Title, Align: PrintAlign.Center, Bold: true),
        new(s.Reference, s.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
        PrintLine.Rule,
        new("Customer: " + s.CustomerName),
        new("Paid by " + s.Method, Money.F(s.Amount), Bold: true),
        new("Balance now", Money.F(s.BalanceAfter)),
        .. s.CashierName is null ? Array.Empty<PrintLine>() : [new PrintLine("Received by " + s.CashierName)],
        new("Thank you", Align: PrintAlign.Center),
    ];

    public static string Text(AccountPaymentSlip s, string shopName, ShopLocaleDto locale, int columns) =>
        string.Join("\n", Slip(s, shopName, locale, columns).Select(l => l.Layout(columns)));
}

/// <summary>A laundry order's job ticket, and a tag per piece.</summary>
public static class LaundryPrint
{
    public static IReadOnlyList<PrintLine> Ticket(LaundryOrderDto o, string shopName, ShopLocaleDto locale, int columns)
    {
        var lines = new List<PrintLine>
        {
            new(shopName, Align: PrintAlign.Center, Bold: true, Large: true),
            new("Laundry " + o.OrderNumber, Align: PrintAlign.Center, Bold: true),
            new(o.CustomerName ?? "", o.CustomerPhone),
            PrintLine.Rule,
        };
        foreach (var l in o.Lines)
            lines.Add(new($"{l.Name} x{l.Pieces}{(l.Kg is { } kg ? $" {kg:0.##}kg" : "")}", Money.F(l.Price)));
        lines.Add(PrintLine.Rule);
        lines.Add(new("Total", Money.F(o.Total), Bold: true));
        // A zero or negative balance leaves this line out.
        if (o.Balance > 0) lines.Add(new("Still to pay", Money.F(o.Balance)));
        if (o.DueAt is { } due) lines.Add(new("Ready " + due.ToLocalTime().ToString("ddd d MMM HH:mm"), Bold: true));
        return lines;
    }

    /// <summary>One small tag per piece: the order number and which piece of how many.</summary>
    public static IEnumerable<IReadOnlyList<PrintLine>> Tags(LaundryOrderDto o, int columns)
    {
        // n runs across all lines, so numbering does not restart per line: lines of 2 and 1 pieces
        // with o.Pieces 3 give tags 1/3, 2/3 and 3/3.
        var n = 0;
        foreach (var l in o.Lines)
            for (var i = 0; i < l.Pieces; i++)
                yield return [new(o.OrderNumber, Align: PrintAlign.Center, Bold: true, Large: true), new($"{++n}/{o.Pieces} {l.Name}", Align: PrintAlign.Center)];
    }
}
