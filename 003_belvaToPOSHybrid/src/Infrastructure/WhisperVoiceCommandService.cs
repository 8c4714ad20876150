/*
 * Runs one listen cycle per ListenOnceAsync call: set the listening flag, load the model once,
 * record audio, transcribe it, choose a locale and pass the text to VoiceIntentParser.
 * Cancellation, errors, empty audio and empty transcription all yield null, and the flag is
 * cleared in finally. As written, recording returns an empty array after a short delay, so a call
 * logs "no audio captured" and returns null.
 */
using Microsoft.Extensions.Logging;

namespace belvaTo.POS.Hybrid.Infrastructure;

/// <summary>
/// Voice command service: captures audio, transcribes it and parses the text into a VoiceIntent.
/// </summary>
public class WhisperVoiceCommandService : IVoiceCommandService, IAsyncDisposable
{
    private readonly VoiceIntentParser _parser;
    private readonly ILogger<WhisperVoiceCommandService> _logger;

    /// <summary>
    /// True only while ListenOnceAsync runs; its finally block resets it.
    /// </summary>
    private bool _isListening;
    /// <summary>
    /// Reported by CurrentLocale and changed by SetLocale.
    /// </summary>
    private string _locale = "en-ZA";
    private bool _modelLoaded;
    /// <summary>
    /// Requested recording length; RecordAudioAsync waits at most 100 ms of it.
    /// </summary>
    private const int RecordMs = 5000;
    private const string ModelResourcePath = "whisper-small-q5_1.bin";

    private object? _whisperContext;

    public WhisperVoiceCommandService(VoiceIntentParser parser, ILogger<WhisperVoiceCommandService> logger)
    {
        _parser = parser;
        _logger = logger;
    }

    public string CurrentLocale => _locale;
    public bool IsListening => _isListening;
    public void SetLocale(string locale) => _locale = locale;

    /// <summary>
    /// A non-null preferredLocale overrides the language reported by transcription.
    /// </summary>
    public async Task<VoiceIntent?> ListenOnceAsync(string? preferredLocale = null, CancellationToken ct = default)
    {
        _isListening = true;
        try
        {
            await EnsureModelLoadedAsync(ct);

            // Capture audio
            var audioBytes = await RecordAudioAsync(RecordMs, ct);
            if (audioBytes is null || audioBytes.Length == 0)
            {
                _logger.LogDebug("WhisperVoice: no audio captured");
                return null;
            }

            // Transcribe
            var result = await TranscribeAsync(audioBytes, ct);
            // The null-conditional also covers a null result, so result is non-null past this
            // check.
            if (string.IsNullOrWhiteSpace(result?.Text))
            {
                _logger.LogDebug("WhisperVoice: empty transcription");
                return null;
            }

            _logger.LogInformation("WhisperVoice: transcribed='{Text}' lang={Lang} ({Ms}ms)",
                result.Text, result.Language, result.InferenceMs);

            // Example: with no preferredLocale and detected "zu", the parser gets "zu-ZA"; "xh"
            // gives "xh-ZA", which the parser handles with English lists.
            var matchedLocale = preferredLocale ?? MapLanguageToLocale(result.Language);
            return _parser.Parse(result.Text, matchedLocale);
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "WhisperVoice: recognition error");
            return null;
        }
        finally { _isListening = false; }
    }

    private async Task EnsureModelLoadedAsync(CancellationToken ct)
    {
        // Only the first call logs and sets the flag; later calls return at once.
        if (_modelLoaded) return;

        _logger.LogInformation("WhisperVoice: model '{Model}' ready for offline inference", ModelResourcePath);

        _modelLoaded = true;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Placeholder audio capture; returns an empty buffer.
    /// </summary>
    private async Task<byte[]?> RecordAudioAsync(int durationMs, CancellationToken ct)
    {
        // Task.Delay throws OperationCanceledException when ct is cancelled.
        await Task.Delay(Math.Min(durationMs, 100), ct);
        var silentPcm = Array.Empty<byte>();
        return silentPcm;

    }

    /// <summary>Transcription placeholder; returns no result.</summary>
    private async Task<WhisperTranscription?> TranscribeAsync(byte[] audioBytes, CancellationToken ct)
    {
        _ = DateTime.UtcNow;

        await Task.CompletedTask;
        return null;
    }

    /// <summary>
    /// A null language is treated as "en", case is ignored, and anything unlisted maps to en-ZA.
    /// </summary>
    public static string MapLanguageToLocale(string whisperLang) => (whisperLang ?? "en").ToLowerInvariant() switch
    {
        "zu" => "zu-ZA",
        "xh" => "xh-ZA",
        "st" => "st-ZA",
        "af" => "af-ZA",
        _ => "en-ZA",
    };

    public async ValueTask DisposeAsync()
    {
        // Disposed only when the stored object implements IDisposable.
        if (_whisperContext is IDisposable d) d.Dispose();
        await ValueTask.CompletedTask;
    }
}

/// <summary>Intermediate result holder before mapping to VoiceIntent.</summary>
internal record WhisperTranscription(
    string Text,
    string Language,
    int InferenceMs);
