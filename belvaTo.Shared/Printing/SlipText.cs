namespace belvaTo.Shared.Printing;

/// <summary>
/// Plain-text slips (a refund slip, a quote) laid out to a receipt's width: a centred heading, and a row with its
/// amount at the right edge that wraps the amount onto its own line when both don't fit.
/// </summary>
public static class SlipText
{
    public static string Centre(string text, int width) => text.Length >= width ? text : text.PadLeft((width + text.Length) / 2);

    public static string Row(string left, string right, int width) => left.Length + right.Length + 1 > width
        ? left + "\n" + right.PadLeft(width) : left + right.PadLeft(width - left.Length);
}
