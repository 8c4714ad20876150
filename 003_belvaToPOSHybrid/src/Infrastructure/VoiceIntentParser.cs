/*
 * Turns one transcribed phrase into a VoiceIntent by testing fixed phrase lists in a set priority
 * order: checkout, cancel, remove-last, open drawer, new transaction, add item, remove by name,
 * assign customer. The locale string picks English, isiZulu or Afrikaans lists, and any other
 * locale gets the English ones. Matching runs on a trimmed, lowercased copy, and the first rule
 * that fires wins, so earlier categories shadow later ones. Add-item phrases are split into
 * trigger, quantity and product words. Text that matches nothing becomes a 0.5-confidence product
 * search that asks for confirmation.
 */
namespace belvaTo.POS.Hybrid.Infrastructure;

public class VoiceIntentParser
{
    /// <summary>
    /// Matched by exact text or prefix, so any phrase starting with "done" or "total" is a
    /// checkout.
    /// </summary>
    private static readonly string[] CheckoutWordsEn = ["checkout", "check out", "pay", "done", "finish", "complete", "total"];
    /// <summary>
    /// Matched anywhere in the phrase; "clear" alone already covers "clear cart".
    /// </summary>
    private static readonly string[] CancelWordsEn = ["cancel", "clear cart", "clear", "start over", "reset"];
    private static readonly string[] RemoveLastWordsEn = ["remove last item", "remove last", "delete last item", "undo last", "take back last", "remove the last"];
    /// <summary>
    /// English only, and Parse checks it for every locale.
    /// </summary>
    private static readonly string[] NewTransactionEn = ["new transaction", "new sale", "next customer"];
    /// <summary>
    /// Also used for af-ZA and unknown locales, since there is no Afrikaans drawer list.
    /// </summary>
    private static readonly string[] OpenDrawerEn = ["open cash drawer", "open drawer", "open the drawer"];

    private static readonly string[] CheckoutWordsZu = ["qeda", "khokha", "yedwa", "phela", "gqiba"];
    private static readonly string[] CancelWordsZu = ["yekela", "chitha", "tshindela"];
    private static readonly string[] RemoveLastWordsZu = ["khipha okugcina", "susa okugcina", "buyisa okugcina"];
    private static readonly string[] OpenDrawerZu = ["vula idrawer", "vula i-drawer", "vula ibhokisi lemali"];

    private static readonly string[] CheckoutWordsAf = ["betaal", "klaar", "voltooi", "gereed"];
    private static readonly string[] CancelWordsAf = ["kanselleer", "begin oor", "maak skoon"];
    private static readonly string[] RemoveLastWordsAf = ["verwyder laaste item", "verwyder laaste", "gooi weg laaste"];

    /// <summary>
    /// Lookup ignores case and values run 1 to 10, with isiZulu covering only 1 to 5. The table is
    /// shared by all locales, so "twee" is accepted under en-ZA too.
    /// </summary>
    private static readonly Dictionary<string, int> QuantityWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["kunye"] = 1, ["kubili"] = 2, ["kuthathu"] = 3, ["kune"] = 4, ["kuhlanu"] = 5,
        ["een"] = 1, ["twee"] = 2, ["drie"] = 3, ["vier"] = 4, ["vyf"] = 5,
        ["ses"] = 6, ["sewe"] = 7, ["agt"] = 8, ["nege"] = 9, ["tien"] = 10,
    };

    public VoiceIntent? Parse(string text, string locale)
    {
        // Null, empty or whitespace input yields null rather than an intent.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Used only for matching; the untrimmed original is what goes into RawText and most search
        // fields.
        var lower = text.Trim().ToLowerInvariant();

        // Checkout
        var checkoutWords = GetCheckoutWords(locale);
        if (checkoutWords.Any(w => lower == w.ToLowerInvariant() || lower.StartsWith(w.ToLowerInvariant())))
            return new VoiceIntent(VoiceIntentType.Checkout, text, 1.0, false);

        // Cancel / clear
        var cancelWords = GetCancelWords(locale);
        // Contains-matching runs before add-item parsing, so "add clear tape" becomes Cancel
        // because it contains "clear".
        if (cancelWords.Any(w => lower.Contains(w.ToLowerInvariant())))
            return new VoiceIntent(VoiceIntentType.Cancel, text, 1.0, false);

        var removeLastWords = GetRemoveLastWords(locale);
        if (removeLastWords.Any(w => lower.Contains(w.ToLowerInvariant())))
            return new VoiceIntent(VoiceIntentType.RemoveLastItem, text, 1.0, false);

        // Open drawer
        var drawerWords = GetOpenDrawerWords(locale);
        // 0.9 rather than the 1.0 used for the other fixed commands.
        if (drawerWords.Any(w => lower.Contains(w.ToLowerInvariant())))
            return new VoiceIntent(VoiceIntentType.OpenDrawer, text, 0.9, false);

        // New transaction
        if (NewTransactionEn.Any(w => lower.Contains(w)))
            return new VoiceIntent(VoiceIntentType.NewTransaction, text, 1.0, false);

        // Add item: "add two milk", "voeg twee melk", "faka amabhokisi amabili"
        var addIntent = ParseAddItem(lower, locale);
        if (addIntent != null) return addIntent;

        // Remove item by name (non-last-item removals)
        if (lower.StartsWith("remove ") && !removeLastWords.Any(w => lower.Contains(w.ToLowerInvariant())))
        {
            // 7 is the length of "remove "; slicing the original text keeps the spoken casing in
            // the search string.
            var search = text[7..].Trim();
            if (!string.IsNullOrEmpty(search))
                return new VoiceIntent(VoiceIntentType.RemoveItem, text, 0.85, false) { ProductSearch = search };
        }

        // Assign customer
        if (lower.StartsWith("customer "))
        {
            // 9 is the length of "customer ".
            var search = text[9..].Trim();
            if (!string.IsNullOrEmpty(search))
                return new VoiceIntent(VoiceIntentType.AssignCustomer, text, 0.9, false) { CustomerSearch = search };
        }

        // Fallback: treat as product search
        return new VoiceIntent(VoiceIntentType.SearchProduct, text, 0.5, true) { ProductSearch = text };
    }

    private VoiceIntent? ParseAddItem(string lower, string locale)
    {
        // Every trigger ends in a space, so a word that merely begins with "add", such as
        // "address", does not match.
        string[] triggers = locale switch
        {
            "zu-ZA" => ["faka ", "beka ", "ngenisa "],
            "af-ZA" => ["voeg ", "sit ", "plaas "],
            _ => ["add ", "put ", "scan "],
        };

        foreach (var trigger in triggers)
        {
            if (!lower.StartsWith(trigger)) continue;
            var rest = lower[trigger.Length..].Trim();
            // At most two pieces: the first word and everything after it.
            var parts = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (!parts.Any()) return null;

            int qty = 1;
            string productWords;
            // Example: "add 3 milk" gives 3 and "milk"; "add two milk" gives 2 through the table;
            // "add milk" falls to the else branch with quantity 1 and product "milk".
            if (int.TryParse(parts[0], out var num))
            {
                qty = num;
                productWords = parts.Length > 1 ? parts[1] : "";
            }
            else if (QuantityWords.TryGetValue(parts[0], out var wordNum))
            {
                qty = wordNum;
                productWords = parts.Length > 1 ? parts[1] : "";
            }
            else
            {
                qty = 1;
                productWords = rest;
            }

            // "add 3" with no product returns null, so Parse ends at the fallback search.
            if (string.IsNullOrEmpty(productWords)) return null;

            // productWords is non-empty here, so this picks 0.9 for positive quantities and 0.65
            // for zero or negative ones, such as "add -2 milk". The second case then requires
            // confirmation because 0.65 < 0.7.
            var confidence = qty > 0 && !string.IsNullOrEmpty(productWords) ? 0.9 : 0.65;
            // RawText here is the lowercased text, unlike the other intents.
            return new VoiceIntent(VoiceIntentType.AddItem, lower, confidence, confidence < 0.7)
            {
                Quantity = qty,
                ProductSearch = productWords,
            };
        }

        return null;
    }

    /// <summary>
    /// Unknown locales, including xh-ZA and st-ZA, fall back to the English lists.
    /// </summary>
    private static string[] GetCheckoutWords(string locale) => locale switch
    {
        "zu-ZA" => CheckoutWordsZu,
        "af-ZA" => CheckoutWordsAf,
        _ => CheckoutWordsEn,
    };

    private static string[] GetCancelWords(string locale) => locale switch
    {
        "zu-ZA" => CancelWordsZu,
        "af-ZA" => CancelWordsAf,
        _ => CancelWordsEn,
    };

    private static string[] GetRemoveLastWords(string locale) => locale switch
    {
        "zu-ZA" => RemoveLastWordsZu,
        "af-ZA" => RemoveLastWordsAf,
        _ => RemoveLastWordsEn,
    };

    private static string[] GetOpenDrawerWords(string locale) => locale switch
    {
        "zu-ZA" => OpenDrawerZu,
        _ => OpenDrawerEn,
    };
}
