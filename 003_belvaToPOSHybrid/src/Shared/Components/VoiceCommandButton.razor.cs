/*
 * Code-behind for a push-to-talk voice button. Pressing runs one listen through the injected voice
 * service in the current locale, and releasing cancels it through a token source. A result that
 * needs confirmation is held until the user confirms or dismisses it. Any other result goes
 * straight to the OnIntent callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using belvaTo.POS.Hybrid.Infrastructure;

namespace belvaTo.POS.Hybrid.Shared.Components;

public partial class VoiceCommandButton : ComponentBase, IDisposable
{
    [Inject]
    ILogger<VoiceCommandButton> Logger { get; set; }

    [Inject]
    IHybridVoiceCommandService VoiceService { get; set; }

    [Parameter]
    public EventCallback<VoiceIntent> OnIntent { get; set; }

    // State
    private CancellationTokenSource _cts;
    private bool _isListening;
    private string _lastTranscript;
    private VoiceIntent _pendingIntent;
    private string _currentLocale = "en-ZA";

    private static readonly string[] _supportedLocales =
        { "en-ZA", "zu-ZA", "af-ZA", "xh-ZA", "st-ZA" };

    // UI computed properties
    private string BtnClass => _isListening
        ? "voice-mic-btn voice-btn-pulse"
        : "voice-mic-btn";

    // Locale
    private void SetLocale(string locale)
    {
        _currentLocale = locale;
        VoiceService.SetLocale(locale);
    }

    // Press interactions
    private async Task StartListening()
    {
        // A second press while a listen is running is ignored, so two listens never overlap.
        if (_isListening) return;
        _isListening = true;
        _cts = new CancellationTokenSource();

        try
        {
            var intent = await VoiceService.ListenOnceAsync(_currentLocale, _cts.Token);
            // A null result ends the press without changing the transcript; the finally block
            // still clears the listening flag.
            if (intent == null) return;

            _lastTranscript = intent.RawTranscript;

            if (intent.RequiresConfirmation)
                _pendingIntent = intent;
            else
                await OnIntent.InvokeAsync(intent);
        }
        catch (OperationCanceledException)
        {
            // user released button before result — silent
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "VoiceCommandButton: listen error");
        }
        finally
        {
            // This runs after success, cancellation or error, so the button can always be pressed
            // again.
            _isListening = false;
        }
    }

    private void StopListening()
    {
        // The null check covers a release that arrives before any press has created a token
        // source.
        _cts?.Cancel();
    }

    // Confirmation
    private async Task ConfirmIntent()
    {
        // Cleared before raising so the prompt closes and a second Yes tap cannot raise the same
        // intent twice.
        var intent = _pendingIntent;
        _pendingIntent = null;
        if (intent != null)
            await OnIntent.InvokeAsync(intent);
    }

    private void DismissIntent()
    {
        // Dismissing drops the held intent without raising OnIntent.
        _pendingIntent = null;
    }

    // Locale display helper
    private static string LocaleLabel(string locale) => locale switch
    {
        "en-ZA" => "English",
        "zu-ZA" => "isiZulu",
        "af-ZA" => "Afrikaans",
        "xh-ZA" => "isiXhosa",
        "st-ZA" => "Sesotho",
        _       => "English"
    };

    public void Dispose()
    {
        _cts?.Dispose();
    }
}
