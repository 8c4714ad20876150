using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Payments;

/// <summary>A bill paid in parts over several methods; cash may go over what is left (the rest is change), nothing else may.</summary>
public class SplitTender(decimal due)
{
    /// <summary>One part; Change is what a cash part handed back over what was left.</summary>
    public sealed record Part(string Method, string Category, decimal Amount, string? Reference, decimal Change);

    private readonly List<Part> _parts = [];

    public decimal Due { get; private set; } = due;
    public IReadOnlyList<Part> Parts => _parts;
    public decimal Paid => _parts.Sum(p => p.Amount);
    public decimal Remaining => Math.Max(0, Due - Paid);
    /// <summary>The parts come to more than the bill (it shrank after they were taken).</summary>
    public bool Overpaid => Paid > Due;
    public bool IsComplete => Due > 0 && Paid == Due;

    public void SetDue(decimal due) => Due = due;

    /// <summary>Adds a part; the answer is why it was refused, or null. Cash above what is left is taken as what is left.</summary>
    public string? Add(string method, string category, decimal amount, string? reference, Func<decimal, string> money)
    {
        if (amount <= 0) return "Type an amount above zero.";
        if (Remaining <= 0) return "The bill is already paid.";
        if (amount > Remaining && category != "Cash") return $"That is more than the {money(Remaining)} left to pay.";
        var taken = Math.Min(amount, Remaining);
        _parts.Add(new Part(method, category, taken, reference, amount - taken));
        return null;
    }

    public void Remove(int index)
    {
        if (index >= 0 && index < _parts.Count) _parts.RemoveAt(index);
    }

    public IEnumerable<PaymentRequest> ToPayments() => _parts.Select(p => new PaymentRequest(p.Method, p.Amount, p.Reference, null));
}
