/*
 * Provides isiXhosa and Sesotho checkout, cancel, remove-last, open-drawer and add-item phrase
 * lists plus quantity tables, in the same shape as VoiceIntentParser's private lists. It also
 * lists the supported locales and gives each a short display label. Every member is public static,
 * so all callers share the same array and dictionary instances.
 */
namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Xhosa (xh) and Sesotho (st) voice vocabulary.
/// </summary>
public static class XhosaSesothoVoicePack
{
    public static readonly string[] CheckoutWordsXh =
        ["qeda", "phela", "gcwalisa", "yenza intlawulo", "hlawula"];

    public static readonly string[] CancelWordsXh =
        ["yeka", "rhoxisa", "tshitsha", "qala kwakhona"];

    public static readonly string[] RemoveLastWordsXh =
        ["khipha okugqibela", "susa okugqibela", "khipha okugcina"];

    /// <summary>
    /// Identical entries to the isiZulu drawer phrases in VoiceIntentParser.
    /// </summary>
    public static readonly string[] OpenDrawerXh =
        ["vula idrawer", "vula i-drawer", "vula ibhokisi lemali"];

    /// <summary>
    /// Entries end in a space, the same convention ParseAddItem relies on, so a trigger must be
    /// followed by another word.
    /// </summary>
    public static readonly string[] AddTriggersXh =
        ["faka ", "yongeza ", "beka "];

    public static readonly string[] CheckoutWordsSt =
        ["fela", "lefa", "qetela", "phethela", "lefisa"];

    public static readonly string[] CancelWordsSt =
        ["hlakola", "fedisa", "qala hape", "fedisa ntho tsohle"];

    public static readonly string[] RemoveLastWordsSt =
        ["ntsha ya ho qetela", "tlosa ya ho qetela", "ba ho qetela"];

    public static readonly string[] OpenDrawerSt =
        ["bula seroto", "bula drawer", "bula lebokoso la chelete"];

    public static readonly string[] AddTriggersSt =
        ["kenya ", "kenya chelete ya ", "jarolla "];

    /// <summary>
    /// Lookup ignores case; values run 1 to 10.
    /// </summary>
    public static readonly Dictionary<string, int> XhosaQuantityWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["inye"] = 1, ["zimbini"] = 2, ["zintathu"] = 3, ["zine"] = 4, ["zihlanu"] = 5,
        ["zintandathu"] = 6, ["isixhenxe"] = 7, ["isibhozo"] = 8, ["ithoba"] = 9, ["ishumi"] = 10,
    };

    /// <summary>
    /// Same range and case-insensitive lookup as the isiXhosa table.
    /// </summary>
    public static readonly Dictionary<string, int> SesothoQuantityWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nngwe"] = 1, ["pedi"] = 2, ["tharo"] = 3, ["nne"] = 4, ["hlano"] = 5,
        ["tshela"] = 6, ["supa"] = 7, ["robedi"] = 8, ["robong"] = 9, ["lesome"] = 10,
    };

    /// <summary>All South African locales with voice pack support</summary>
    public static readonly string[] AllLocales =
        ["en-ZA", "zu-ZA", "af-ZA", "xh-ZA", "st-ZA"];

    /// <summary>
    /// en-ZA and any unlisted locale both fall to the default EN label.
    /// </summary>
    public static string LocaleLabel(string locale) => locale switch
    {
        "zu-ZA" => "🇿🇦 isiZulu",
        "af-ZA" => "🇿🇦 Afr",
        "xh-ZA" => "🇿🇦 isiXhosa",
        "st-ZA" => "🇿🇦 Sesotho",
        _ => "🇬🇧 EN",
    };
}
