namespace belvaTo.Shared.Models.DTOs;

/// <summary>
/// The refund rules both apps and the server share: what is left to refund on each line, what the
/// customer gets back for it (what they paid per unit), and the reasons a refund is given for.
/// </summary>
public static class RefundMath
{
    /// <summary>The reasons offered, the first being the default; the key goes on the refund note.</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Reasons =
    [
        ("Changed mind", "Customer changed their mind"),
        ("Faulty", "Faulty or damaged"),
        ("Expired", "Past its date"),
        ("Wrong item", "Wrong item or size"),
        ("Other", "Other"),
    ];

    /// <summary>Items refunded for these reasons don't go back on the shelf.</summary>
    public static bool IsFaultyReason(string key) => key is "Faulty" or "Expired";

    public static string MethodLabel(string method) => method switch
    {
        "Original" => "The way it was paid",
        "Mobile" => "Mobile / EFT",
        "Account" => "Customer's account",
        _ => method,
    };

    /// <summary>What the line cost the customer: its stored total, else quantity × price less its discount.</summary>
    public static decimal LineTotal(TransactionItemDto i)
        => i.LineTotal != 0 ? i.LineTotal : (i.Quantity * i.UnitPrice) - i.DiscountAmount;

    /// <summary>Per line, the whole units not yet refunded.</summary>
    public static int[] Remaining(TransactionDto tx) => tx.Items
        .Select((item, index) => Math.Max(0, item.Quantity - tx.Refunds.SelectMany(r => r.Lines).Where(l => l.LineIndex == index).Sum(l => l.Quantity)))
        .ToArray();

    /// <summary>A completed sale (or one part refunded) with something still to give back.</summary>
    public static bool CanRefund(TransactionDto tx)
        => tx.Type == "Sale" && tx.Status is "Completed" or "PartialRefund" && Remaining(tx).Sum() > 0;

    /// <summary>
    /// What the customer gets back for <paramref name="take"/> units of each line: the price paid per unit,
    /// never more than is left unrefunded on the sale.
    /// </summary>
    public static decimal Estimate(TransactionDto tx, int[] take)
    {
        var amount = tx.Items.Select((item, i) => i < take.Length && item.Quantity > 0
            ? Math.Round(LineTotal(item) / item.Quantity * take[i], 2) : 0m).Sum();
        return Math.Min(amount, Math.Max(0, tx.TotalAmount - tx.RefundedAmount));
    }
}
