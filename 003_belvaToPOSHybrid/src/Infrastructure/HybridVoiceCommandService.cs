using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Hybrid voice command service — routes to Azure (online) or Whisper (offline)
/// based on connectivity and the forced-offline setting.
///
/// Rules:
/// - If offline, or offline mode forced → Whisper (on-device, privacy-safe)
/// - If online and offline mode not forced → Azure Speech
/// </summary>
public class HybridVoiceCommandService : IHybridVoiceCommandService
{
    private bool _preferOffline;
    private readonly AzureVoiceCommandService _azure;
    private readonly WhisperVoiceCommandService _whisper;
    private readonly ILogger<HybridVoiceCommandService> _logger;

    public HybridVoiceCommandService(
        AzureVoiceCommandService azure,
        WhisperVoiceCommandService whisper,
        ILogger<HybridVoiceCommandService> logger)
    {
        _azure   = azure;
        _whisper = whisper;
        _logger  = logger;
    }

    public void SetLocale(string locale)
    {
        _locale = locale;
        _azure.SetLocale(locale);
        _whisper.SetLocale(locale);
    }
    public string CurrentLocale => _locale;
    private string _locale = "en-ZA";

    public bool IsListening => _azure.IsListening || _whisper.IsListening;

    /// <summary>Call this to force offline mode (e.g. Cash-Up, reports view).</summary>
    public void SetOfflineMode(bool offline) => _preferOffline = offline;

    public async Task<VoiceIntent?> ListenOnceAsync(
        string? preferredLocale = null,
        CancellationToken ct = default)
    {
        // Routing decision
        bool useOnline = !_preferOffline && IsInternetAvailable();

        if (useOnline)
        {
            _logger.LogDebug("HybridVoice: using Azure (online)");
            // An explicit locale overrides the service-wide one for this call only; _locale is not
            // changed.
            return await _azure.ListenOnceAsync(preferredLocale ?? _locale, ct);
        }

        _logger.LogInformation("HybridVoice: offline — using on-device Whisper");
        return await _whisper.ListenOnceAsync(preferredLocale ?? _locale, ct);
    }

    // ── Connectivity check ────────────────────────────────────────────────────

    private static bool IsInternetAvailable()
    {
        // A failing connectivity query counts as offline, which routes to on-device Whisper.
        try
        {
            return Connectivity.Current.NetworkAccess == NetworkAccess.Internet;
        }
        catch
        {
            return false; // Can't determine — assume offline (safer)
        }
    }

    // ── Supported locales ─────────────────────────────────────────────────────

    /// <summary>
    /// All locales offered for voice commands.
    /// </summary>
    public static readonly string[] AllSupportedLocales =
    {
        "en-ZA",  // English (South Africa)
        "zu-ZA",  // Zulu
        "af-ZA",  // Afrikaans
        "xh-ZA",  // Xhosa
        "st-ZA",  // Sotho
    };
}
