namespace belvaTo.Shared.Infrastructure.State;

/// <summary>Phone numbers as the shop's customers give them, and links that use them.</summary>
public static class PhoneNumbers
{
    /// <summary>A wa.me link that opens a chat with <paramref name="internationalNumber"/> with <paramref name="body"/> typed in.</summary>
    public static string WhatsAppLink(string internationalNumber, string body) =>
        $"https://wa.me/{new string(internationalNumber.Where(char.IsDigit).ToArray())}?text={Uri.EscapeDataString(body)}";

    /// <summary>A country's dialling code and a local number as it is typed after it.</summary>
    public sealed record Country(string Iso, string DialCode, string Example);

    /// <summary>The country with ISO code <paramref name="countryIso"/>; South Africa where it is unknown.</summary>
    public static Country For(string? countryIso) => (countryIso ?? "").ToUpperInvariant() switch
    {
        "BW" => new("BW", "+267", "71 123 456"), "NA" => new("NA", "+264", "81 123 4567"), "ZW" => new("ZW", "+263", "77 123 4567"),
        "KE" => new("KE", "+254", "712 345 678"), "NG" => new("NG", "+234", "802 123 4567"), "GH" => new("GH", "+233", "24 123 4567"),
        _ => new("ZA", "+27", "82 123 4567"),
    };

    /// <summary>The number with its country code ("082 123 4567" in South Africa gives "+27821234567"), or null when it isn't one.</summary>
    public static string? ToInternational(string? number, string countryIso = "ZA")
    {
        var digits = new string((number ?? "").Where(char.IsDigit).ToArray());
        var code = countryIso.ToUpperInvariant() switch { "ZA" => "27", "BW" => "267", "NA" => "264", "ZW" => "263", "KE" => "254", "NG" => "234", "GH" => "233", _ => "27" };
        if ((number ?? "").TrimStart().StartsWith('+') || digits.StartsWith(code)) return LooksValid(digits) ? "+" + digits : null;
        if (digits.StartsWith('0')) digits = code + digits[1..];
        return LooksValid(digits) ? "+" + digits : null;
    }

    /// <summary>Long enough and short enough to be a phone number with its country code.</summary>
    public static bool LooksValid(string? number) =>
        new string((number ?? "").Where(char.IsDigit).ToArray()).Length is >= 10 and <= 15;

    /// <summary>Whether a typed part of a number (3 digits or more) is in the number, local or international.</summary>
    public static bool Matches(string? number, string? typed)
    {
        var want = new string((typed ?? "").Where(char.IsDigit).ToArray());
        var have = new string((number ?? "").Where(char.IsDigit).ToArray());
        if (want.Length < 3 || have.Length == 0) return false;
        return have.Contains(want) || (want.StartsWith('0') && have.Contains(want[1..]));
    }
}
