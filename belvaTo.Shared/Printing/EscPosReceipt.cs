/*
 * Turns a sale or a test page into a list of PrintLine records, then renders that list either as
 * ESC/POS bytes or as plain text at the paper's column width. Both renderers call PrintLine.Layout
 * for truncation and right-aligned amounts. The text renderer pads for alignment itself, while the
 * byte renderer leaves alignment to the printer.
 */
using System.Text;
using belvaTo.Shared.Infrastructure.State;
using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Printing;

/// <summary>Receipts as lines, and those lines as ESC/POS bytes for a thermal printer or as plain text.</summary>
public static class EscPosReceipt
{
    /// <summary>
    /// One byte per character, so the bytes sent match the width that Layout laid out.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.Latin1;

    /// <summary>Characters per line: 48 on 80 mm paper, 32 on 58 mm.</summary>
    public static int Columns(int paperMm) => paperMm == 80 ? 48 : 32;

    public static IReadOnlyList<PrintLine> TestPage(string shopName, int paperMm) =>
    [
        new(shopName, Align: PrintAlign.Center, Bold: true, Large: true),
        new("Printer test", Align: PrintAlign.Center),
        PrintLine.Rule,
        new($"Paper {paperMm} mm", $"{Columns(paperMm)} columns"),
        new(DateTime.Now.ToString("yyyy-MM-dd HH:mm")),
    ];

    /// <summary>A sale's receipt: shop, lines, totals with the tax inside, payment, an optional banner at the foot.</summary>
    public static IReadOnlyList<PrintLine> FromSale(TransactionDto tx, string shopName, ShopLocaleDto locale, string? banner)
    {
        string M(decimal v) => Money.F(v);
        var lines = new List<PrintLine>
        {
            new(shopName, Align: PrintAlign.Center, Bold: true, Large: true),
            new(tx.TransactionNumber),
            new(tx.TransactionDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm")),
        };
        if (!string.IsNullOrEmpty(tx.CashierName)) lines.Add(new("Served by " + tx.CashierName));
        if (!string.IsNullOrEmpty(tx.CustomerName)) lines.Add(new("Customer: " + tx.CustomerName));
        lines.Add(PrintLine.Rule);
        foreach (var i in tx.Items)
        {
            lines.Add(new(i.ProductName));
            // The format 0.### prints 3 as "3" and 2.5 as "2.5", and allows at most three
            // decimals.
            lines.Add(new($"  {i.Quantity:0.###} x {M(i.UnitPrice)}", M(i.LineTotal)));
        }
        lines.Add(PrintLine.Rule);
        if (tx.DiscountAmount > 0) lines.Add(new("Discount", "-" + M(tx.DiscountAmount)));
        lines.Add(new("TOTAL", M(tx.TotalAmount), Bold: true));
        // The tax is shown as included in TOTAL and is not added to it, and only for
        // tax-registered shops.
        if (locale.TaxRegistered) lines.Add(new($"{locale.TaxName} included", M(tx.TaxAmount)));
        lines.Add(new("Paid by " + tx.PaymentMethod));
        if (tx.RefundedAmount > 0) lines.Add(new("Refunded", M(tx.RefundedAmount)));
        // A whitespace-only banner is skipped along with its blank spacer line.
        if (!string.IsNullOrWhiteSpace(banner)) { lines.Add(PrintLine.Blank); lines.Add(new(banner, Align: PrintAlign.Center)); }
        lines.Add(new("Thank you", Align: PrintAlign.Center));
        return lines;
    }

    /// <summary>The lines as plain text, as they print.</summary>
    public static string Text(IReadOnlyList<PrintLine> lines, int paperMm)
    {
        var cols = Columns(paperMm);
        return string.Join("\n", lines.Select(l =>
        {
            // Large is ignored here, so a large line is laid out at full width, unlike in
            // BuildLines.
            var text = l.Layout(cols);
            // For centring with 32 columns and 10 characters of text, PadLeft((32+10)/2 = 21) puts
            // 11 spaces in front.
            return l.Align switch
            {
                PrintAlign.Center => text.PadLeft((cols + text.Length) / 2),
                PrintAlign.Right => text.PadLeft(cols),
                _ => text,
            };
        }));
    }

    /// <summary>One receipt as ESC/POS: initialise, the lines, feed and cut.</summary>
    public static byte[] Build(IReadOnlyList<PrintLine> lines, int paperMm) => BuildLines([lines], paperMm);

    /// <summary>Several receipts in one print job, each ended with a cut.</summary>
    public static byte[] BuildLines(IEnumerable<IReadOnlyList<PrintLine>> sections, int paperMm)
    {
        var cols = Columns(paperMm);
        // The initialise command is sent once per job, not once per section.
        var bytes = new List<byte> { 0x1B, 0x40 };
        foreach (var section in sections)
        {
            foreach (var line in section)
            {
                // Each line sets its own alignment, bold and size from its fields, so no style
                // carries over from the line before.
                bytes.AddRange([0x1B, 0x61, (byte)line.Align, 0x1B, 0x45, (byte)(line.Bold ? 1 : 0), 0x1D, 0x21, (byte)(line.Large ? 0x11 : 0)]);
                // A large line is laid out at half width, for example 24 characters on 48-column
                // paper.
                bytes.AddRange(Latin1.GetBytes(line.Layout(line.Large ? cols / 2 : cols)));
                bytes.Add(0x0A);
            }
            // This trailer follows every section, so each receipt in the job is fed and cut
            // separately.
            bytes.AddRange([0x1B, 0x64, 4, 0x1D, 0x56, 0x42, 0]);
        }
        return [.. bytes];
    }
}
