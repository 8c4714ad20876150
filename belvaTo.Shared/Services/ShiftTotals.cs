using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services;

/// <summary>Figures a shift's cash-up shows beside the drawer count.</summary>
public static class ShiftTotals
{
    /// <summary>
    /// What came in by each tender other than cash, by method. A sale refunded in part keeps the
    /// same share of each tender as of its total.
    /// </summary>
    public static Dictionary<string, decimal> OtherTendersNetOfRefunds(IEnumerable<TransactionDto> transactions)
    {
        var totals = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in transactions.Where(t => t.Type == "Sale" && t.TotalAmount > 0))
        {
            var kept = Math.Max(0m, t.TotalAmount - t.RefundedAmount) / t.TotalAmount;
            foreach (var p in t.Payments.Where(p => !string.Equals(p.Method, "Cash", StringComparison.OrdinalIgnoreCase)))
                totals[p.Method] = totals.GetValueOrDefault(p.Method) + Math.Round(p.Amount * kept, 2);
        }
        return totals.Where(kv => kv.Value != 0m).ToDictionary(kv => kv.Key, kv => kv.Value);
    }
}
