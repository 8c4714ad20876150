/*
 * Recognised voice command: type, raw text, confidence and confirmation flag are fixed by the
 * constructor, while quantity and product or customer search are settable so the parser can fill
 * them with an object initializer after construction.
 */
namespace belvaTo.POS.Hybrid.Infrastructure;

public class VoiceIntent
{
    public VoiceIntentType IntentType { get; }
    public string? RawText { get; }
    public double Confidence { get; }
    public bool RequiresConfirmation { get; }

    /// <summary>Quantity for AddItem</summary>
    public int? Quantity { get; set; }
    /// <summary>Search query for product / customer</summary>
    public string? ProductSearch { get; set; }
    /// <summary>
    /// Filled only for AssignCustomer intents, with the text after the "customer " prefix.
    /// </summary>
    public string? CustomerSearch { get; set; }

    public VoiceIntent(VoiceIntentType type, string raw, double confidence, bool requiresConfirmation)
    {
        IntentType = type;
        RawText = raw;
        Confidence = confidence;
        RequiresConfirmation = requiresConfirmation;
    }

    /// <summary>Alias for ProductSearch</summary>
    public string? ProductQuery => ProductSearch;

    /// <summary>Raw text alias</summary>
    public string? RawTranscript => RawText;
}
