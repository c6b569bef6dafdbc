/*
 * Runs a short timed exercise break with six fixed exercises, each held as a pair of localization
 * keys. Choosing an exercise stops any countdown and resets the timer. The start button switches
 * between running and paused, and a DispatcherTimer takes one second off each tick. At zero the
 * timer stops, a completion message appears, a spoken cue plays, and the button label offers a
 * repeat.
 */
using System.Windows;
using System.Windows.Threading;
using ErgoWatchPro.Services;

namespace ErgoWatchPro;

public partial class GuidedBreakWindow : Window
{
    private readonly DispatcherTimer _timer;
    private readonly List<GuidedExercise> _exercises;
    /// <summary>
    /// Counts down from _totalSeconds, and progress is derived from the two values.
    /// </summary>
    private int _remainingSeconds;
    private int _totalSeconds;
    /// <summary>
    /// Mirrors whether the timer is running, and decides what the start button does next.
    /// </summary>
    private bool _running;

    public GuidedBreakWindow()
    {
        InitializeComponent();

        _exercises = new List<GuidedExercise>
        {
            new("GuidedForwardHead", "GuidedForwardHeadText"),
            new("GuidedRoundedShoulders", "GuidedRoundedShouldersText"),
            new("GuidedSlouch", "GuidedSlouchText"),
            new("GuidedRecline", "GuidedReclineText"),
            new("GuidedTiltLeft", "GuidedTiltLeftText"),
            new("GuidedTiltRight", "GuidedTiltRightText")
        };

        foreach (var exercise in _exercises)
            ExerciseCombo.Items.Add(LocalizationService.T(exercise.TitleKey));
        // If SelectionChanged fires here, _timer is not yet assigned, which the null-conditional
        // in the handler allows.
        ExerciseCombo.SelectedIndex = 0;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += Timer_Tick;
        ResetTimer();
    }

    private void ExerciseCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (ExerciseCombo.SelectedIndex < 0 || ExerciseCombo.SelectedIndex >= _exercises.Count) return;

        _timer?.Stop();
        _running = false;
        var exercise = _exercises[ExerciseCombo.SelectedIndex];
        ExerciseTitleText.Text = LocalizationService.T(exercise.TitleKey);
        ExerciseInstructionText.Text = LocalizationService.T(exercise.InstructionKey);
        ResetTimer();
    }

    private void ResetTimer()
    {
        // The length is kept between 20 and 40 seconds: a setting of 60 gives 40, and 10 gives 20.
        _totalSeconds = Math.Clamp(App.Settings.GuidedBreakSeconds, 20, 40);
        _remainingSeconds = _totalSeconds;
        Progress.Maximum = _totalSeconds;
        Progress.Value = 0;
        // The colon is escaped for the TimeSpan custom format, so 40 seconds shows as "00:40".
        TimerText.Text = TimeSpan.FromSeconds(_remainingSeconds).ToString("mm\\:ss");
        CompletedText.Visibility = Visibility.Collapsed;
        StartPauseLabel?.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "StartGuidedBreak");
    }

    private void StartPauseButton_Click(object sender, RoutedEventArgs e)
    {
        // After a finished break, pressing the button starts again from the full length.
        if (_remainingSeconds <= 0)
            ResetTimer();

        _running = !_running;
        if (_running)
        {
            _timer.Start();
            StartPauseLabel.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "PauseGuidedBreak");

            // The exercise is read aloud on start and on resume, and only when both voice settings
            // are on.
            if (ExerciseCombo.SelectedIndex >= 0 && ExerciseCombo.SelectedIndex < _exercises.Count &&
                App.Settings.EnableVoiceGuidance && App.Settings.SpeakBreakAlerts)
            {
                var exercise = _exercises[ExerciseCombo.SelectedIndex];
                AudioService.SpeakAsync($"{LocalizationService.T(exercise.TitleKey)}. {LocalizationService.T(exercise.InstructionKey)}", App.Settings, AudioAlertCategory.Break, true);
            }
        }
        else
        {
            _timer.Stop();
            StartPauseLabel.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "ResumeGuidedBreak");
        }
    }

    private void Timer_Tick(object? sender, EventArgs e)
    {
        // Ignores a tick that arrives after the countdown has reached zero.
        if (_remainingSeconds <= 0) return;

        _remainingSeconds--;
        // With a total of 30, the first tick leaves 29 remaining and moves progress to 1.
        Progress.Value = _totalSeconds - _remainingSeconds;
        TimerText.Text = TimeSpan.FromSeconds(_remainingSeconds).ToString("mm\\:ss");

        // The rest runs only on the tick that reaches zero.
        if (_remainingSeconds > 0) return;

        _timer.Stop();
        _running = false;
        CompletedText.Visibility = Visibility.Visible;
        StartPauseLabel.SetResourceReference(System.Windows.Controls.TextBlock.TextProperty, "RepeatGuidedBreak");
        AudioService.SpeakAsync(LocalizationService.T("GuidedBreakVoiceComplete"), App.Settings, AudioAlertCategory.Positive, false);
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_exercises.Count == 0) return;
        // The index wraps around, so from the last exercise (index 5) it goes to 0, and -1 also
        // gives 0.
        ExerciseCombo.SelectedIndex = (ExerciseCombo.SelectedIndex + 1) % _exercises.Count;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so it no longer ticks against a closed window.
        _timer.Stop();
        base.OnClosed(e);
    }

    private sealed record GuidedExercise(string TitleKey, string InstructionKey);
}
