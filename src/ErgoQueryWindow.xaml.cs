/*
 * Shows an answer to an ergonomics question that comes from typed text, a preset button or one
 * spoken utterance. All three inputs go through ShowAnswer, which hands the query to the function
 * supplied by the caller and can read the reply aloud. A preset sends its Tag string with an "@"
 * prefix, so the provider receives it in a form apart from free text. Speech input is enabled only
 * when recognition is available for the current language.
 */
using System.Windows.Controls;
using System.Windows;

namespace ErgoWatchPro;

public partial class ErgoQueryWindow : Window
{
    private readonly Func<string, string> _answerProvider;
    /// <summary>
    /// True while a recognition call is pending, so that a second click cannot start an overlapping
    /// one.
    /// </summary>
    private bool _listening;

    public ErgoQueryWindow(Func<string, string> answerProvider)
    {
        _answerProvider = answerProvider;
        InitializeComponent();
        Loaded += (_, _) =>
        {
            // The check runs on Loaded, once the named controls exist.
            ListenButton.IsEnabled = Services.SpeechQueryService.IsAvailable(Services.LocalizationService.CurrentLanguage);
            if (!ListenButton.IsEnabled)
                StatusText.Text = Services.LocalizationService.T("ErgoQuerySpeechUnavailable");
        };
    }

    private void PresetButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag are ignored.
        if (sender is not Button button || button.Tag is not string prompt) return;
        QuestionText.Text = button.Content?.ToString() ?? string.Empty;
        ShowAnswer("@" + prompt);
    }

    private void AskButton_Click(object sender, RoutedEventArgs e)
    {
        var query = QuestionText.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(query))
        {
            StatusText.Text = Services.LocalizationService.T("ErgoQueryPrompt");
            return;
        }
        ShowAnswer(query);
    }

    private async void ListenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_listening) return;
        // The flag is set before the await, so a click that arrives during recognition returns at
        // the guard above.
        _listening = true;
        ListenButton.IsEnabled = false;
        StatusText.Text = Services.LocalizationService.T("ErgoQueryListening");
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, so the control updates after the
            // await are allowed; recognition stops after 7 seconds.
            var result = await Services.SpeechQueryService.RecognizeOnceAsync(
                Services.LocalizationService.CurrentLanguage,
                TimeSpan.FromSeconds(7)).ConfigureAwait(true);
            if (!result.Success)
            {
                StatusText.Text = Services.LocalizationService.T(result.ErrorKey);
                return;
            }

            QuestionText.Text = result.Text;
            StatusText.Text = string.Format(Services.LocalizationService.T("ErgoQueryHeard"), result.Text);
            ShowAnswer(result.Text);
        }
        finally
        {
            _listening = false;
            // The finally block runs on the failure return too, and re-enables the button only if
            // speech is still available.
            ListenButton.IsEnabled = Services.SpeechQueryService.IsAvailable(Services.LocalizationService.CurrentLanguage);
        }
    }

    private void ShowAnswer(string query)
    {
        var answer = _answerProvider(query);
        AnswerText.Text = answer;
        // The spoken reply is started and not awaited.
        if (App.Settings.SpeakErgonomicQueryResponse)
            Services.AudioService.SpeakDirectAsync(answer, App.Settings);
    }
}
