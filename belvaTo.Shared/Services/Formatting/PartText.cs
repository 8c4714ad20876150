using belvaTo.Shared.Models.DTOs;

namespace belvaTo.Shared.Services.Formatting;

/// <summary>Part numbers as people type them: "AB-12 34", "ab1234" and "AB.1234" are one number.</summary>
public static class PartText
{
    /// <summary>Whether typed text matches one of the product's codes (SKU, barcode), ignoring case, spaces and punctuation.</summary>
    public static bool MatchesPartText(this ProductDto product, string text)
    {
        var q = Plain(text);
        if (q.Length == 0) return false;
        return Plain(product.SKU).Contains(q, StringComparison.Ordinal) || Plain(product.Barcode).Contains(q, StringComparison.Ordinal);
    }

    private static string Plain(string? s) => string.Concat((s ?? "").Where(char.IsLetterOrDigit)).ToUpperInvariant();
}
