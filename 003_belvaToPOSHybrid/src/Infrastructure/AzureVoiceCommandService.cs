using Microsoft.Extensions.Logging;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Azure Cognitive Services Speech implementation.
/// Supports: en-ZA, zu-ZA, af-ZA, xh-ZA, st-ZA
///
/// Without the Microsoft.CognitiveServices.Speech package this class is a
/// no-op stub that logs a warning and returns null; Whisper handles recognition.
/// </summary>
public class AzureVoiceCommandService : IVoiceCommandService
{
    /// <summary>
    /// Never set, so IsListening is always false here.
    /// </summary>
    private bool _isListening;
    private readonly AzureSpeechSettings _settings;
    private readonly VoiceIntentParser _parser;
    private readonly ILogger<AzureVoiceCommandService> _logger;

    public AzureVoiceCommandService(
        AzureSpeechSettings settings,
        VoiceIntentParser parser,
        ILogger<AzureVoiceCommandService> logger)
    {
        _settings = settings;
        _parser   = parser;
        _logger   = logger;
    }

    public void SetLocale(string locale)
    {
        // Stored only; ListenOnceAsync ignores both this locale and preferredLocale.
        _locale = locale;
    }
    public string CurrentLocale => _locale;
    private string _locale = "en-ZA";

    public bool IsListening => _isListening;

    public async Task<VoiceIntent?> ListenOnceAsync(
        string? preferredLocale = null,
        CancellationToken ct = default)
    {
        // Speech SDK not available: log a warning and return null.
        _logger.LogWarning(
            "AzureVoiceCommandService: Microsoft.CognitiveServices.Speech NuGet not installed. " +
            "Add: <PackageReference Include=\"Microsoft.CognitiveServices.Speech\" Version=\"1.*\" /> " +
            "to belvaTo.POS.Hybrid.csproj. Returning null.");

        // Keeps the method async without doing any work, and it completes synchronously.
        await Task.CompletedTask;
        return null;
    }
}

/// <summary>
/// Settings model for Azure Cognitive Services Speech.
/// Populate from secure storage or environment variables — NEVER hardcode keys.
/// </summary>
public class AzureSpeechSettings
{
    /// <summary>Azure Cognitive Services Speech key.</summary>
    public string Key { get; set; } = "";
    /// <summary>Azure region, e.g. "southafricanorth".</summary>
    public string Region { get; set; } = "southafricanorth";
}
