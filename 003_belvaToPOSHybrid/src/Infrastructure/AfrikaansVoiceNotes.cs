namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Constants for the Afrikaans (<c>af-ZA</c>) push-to-talk path.
/// </summary>
public static class AfrikaansVoiceNotes
{
    /// <summary>Recognition locale labelled as Afrikaans.</summary>
    public const string SupportedLocale = "af-ZA";

    /// <summary>Azure Speech service region.</summary>
    public const string AzureRegion = "southafricanorth";

    /// <summary>Short label for the Afrikaans locale.</summary>
    public const string DisplayLabel = "🇿🇦 Afr";

    /// <summary>Example Afrikaans phrases and what they mean at the till.</summary>
    public static readonly Dictionary<string, string> CommandExamples =
        new Dictionary<string, string>
        {
            ["voeg 2 simba by"]          = "Add 2 Simba chips",
            ["voeg drie brood by"]       = "Add 3 loaves of bread",
            ["betaal"]                   = "Checkout / Pay",
            ["klaar"]                    = "Done / Checkout",
            ["kanselleer"]               = "Cancel",
            ["verwyder laaste item"]     = "Remove last item",
            ["begin oor"]                = "Start over / Clear cart",
            ["maak oop kontantlaai"]     = "Open cash drawer (use 'open drawer' in English)",
        };
}
