using System.Speech.Recognition;

namespace ErgoWatchPro.Services;

/// <summary>
/// On failure ErrorKey is a text key for LocalizationService.T.
/// </summary>
public sealed record SpeechQueryResult(bool Success, string Text, string ErrorKey);

/// <summary>
/// One spoken question at a time through the Windows recognizer installed for the language.
/// </summary>
public static class SpeechQueryService
{
    public static bool IsAvailable(string language) => FindRecognizer(language) is not null;

    /// <summary>
    /// Listens to the default microphone until one phrase is recognised or nothing is said within the
    /// timeout. It never throws.
    /// </summary>
    public static Task<SpeechQueryResult> RecognizeOnceAsync(string language, TimeSpan timeout) => Task.Run(() =>
    {
        var recognizer = FindRecognizer(language);
        if (recognizer is null)
            return new SpeechQueryResult(false, string.Empty, "ErgoQuerySpeechUnavailable");

        try
        {
            using var engine = new SpeechRecognitionEngine(recognizer);
            engine.LoadGrammar(new DictationGrammar());
            engine.SetInputToDefaultAudioDevice();
            var result = engine.Recognize(timeout);
            return string.IsNullOrWhiteSpace(result?.Text)
                ? new SpeechQueryResult(false, string.Empty, "ErgoQueryNotUnderstood")
                : new SpeechQueryResult(true, result.Text, string.Empty);
        }
        catch (Exception ex)
        {
            // No microphone is the usual cause (SetInputToDefaultAudioDevice throws).
            StabilityService.Log("SpeechQuery", ex);
            return new SpeechQueryResult(false, string.Empty, "ErgoQuerySpeechFailed");
        }
    });

    /// <summary>
    /// The first installed recognizer whose culture has the language ("es" or "en"); null when there
    /// is none or speech recognition is not supported on this system.
    /// </summary>
    private static RecognizerInfo? FindRecognizer(string language)
    {
        try
        {
            return SpeechRecognitionEngine.InstalledRecognizers()
                .FirstOrDefault(info => info.Culture.TwoLetterISOLanguageName == language);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
