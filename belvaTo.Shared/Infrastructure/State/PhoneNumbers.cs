namespace belvaTo.Shared.Infrastructure.State;

/// <summary>Phone numbers as the shop's customers give them, and links that use them.</summary>
public static class PhoneNumbers
{
    /// <summary>A wa.me link that opens a chat with <paramref name="internationalNumber"/> with <paramref name="body"/> typed in.</summary>
    public static string WhatsAppLink(string internationalNumber, string body) =>
        $"https://wa.me/{new string(internationalNumber.Where(char.IsDigit).ToArray())}?text={Uri.EscapeDataString(body)}";
}
