/*
 * Code-behind for a three-step calibration dialog that shows a live camera preview with a posture
 * guide overlay and switches between preparation, precheck, countdown, capture, processing and
 * result panels. The constructor takes an async delegate that does the calibration work; the
 * primary button starts it, passing this window and a cancellation token. The delegate moves the
 * window along by calling the public Show methods and UpdatePreview. A private state field decides
 * what the primary button does. Cancelling through the button or closing the window signals the
 * shared token.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;

namespace ErgoWatchPro
{
    public partial class CalibrationWindow : Window
    {
        /// <summary>
        /// Tracks which panel is showing so the primary button can tell whether to start a run,
        /// close the window or ignore the click.
        /// </summary>
        private enum GuideState
        {
            Preparation,
            Checking,
            Countdown,
            Capturing,
            Success,
            Failure
        }

        /// <summary>
        /// Called with this window so the work can drive the UI through the public Show methods,
        /// and with the window's token so it can stop when the user cancels or closes.
        /// </summary>
        private readonly Func<CalibrationWindow, CancellationToken, Task> _runCalibrationAsync;
        /// <summary>
        /// A single source for the window's whole life, so a retry after a failure reuses the same
        /// token.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private GuideState _state = GuideState.Preparation;
        /// <summary>
        /// Set once cancellation has been signalled, so the Closing handler cancels only on the
        /// first close.
        /// </summary>
        private bool _allowClose;

        public CalibrationWindow(Func<CalibrationWindow, CancellationToken, Task> runCalibrationAsync)
        {
            InitializeComponent();
            _runCalibrationAsync = runCalibrationAsync;
            Closing += CalibrationWindow_Closing;
            // The window therefore always opens in the Preparation state, with the primary button
            // enabled.
            ShowPreparation();
        }

        /// <summary>
        /// The same token the delegate receives, for callers that hold only the window.
        /// </summary>
        public CancellationToken CancellationToken => _cts.Token;

        /// <summary>
        /// The close is never blocked, since e.Cancel is left untouched. Any close, including the
        /// title bar button, cancels a run in progress before the window goes away.
        /// </summary>
        private void CalibrationWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_allowClose)
            {
                return;
            }

            _cts.Cancel();
            _allowClose = true;
        }

        /// <summary>
        /// Async void because it is a WPF event handler. Exceptions other than cancellation are
        /// caught below so they do not escape to the dispatcher.
        /// </summary>
        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // After success the same button reads as Done and only closes the window.
            if (_state == GuideState.Success)
            {
                _allowClose = true;
                Close();
                return;
            }

            // Countdown, Checking and Capturing are ignored, so a second click cannot start a
            // second run while one is active.
            if (_state is not (GuideState.Preparation or GuideState.Failure))
            {
                return;
            }

            // The delegate has to reach ShowSuccess or ShowFailure to turn the primary button back
            // on. Returning without calling either leaves it disabled.
            PrimaryButton.IsEnabled = false;
            CancelButton.IsEnabled = true;

            try
            {
                // A cancellation ends quietly and leaves the current panel as it is, because
                // cancelling also closes the window.
                await _runCalibrationAsync(this, _cts.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure moves to the result panel with the exception message and a
                // retry button.
                ShowFailure(ex.Message);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            _allowClose = true;
            Close();
        }

        /// <summary>
        /// Can be called in any state because it never changes _state. A null analysis is treated
        /// the same as no detected face: red frame and the no-face message.
        /// </summary>
        public void UpdatePreview(BitmapSource bitmap, PostureAnalysis? analysis, double faceWidthRatio, bool alignmentReady, string advice)
        {
            CalibrationPreview.Source = bitmap;
            GuideStatusText.Text = string.IsNullOrWhiteSpace(advice)
                ? LocalizationService.T("CalibrationGuideWaiting")
                : advice;

            // A pattern test against true, so null analysis and FaceDetected false both take this
            // branch.
            if (analysis?.FaceDetected != true)
            {
                SetGuideBrush(Color.FromRgb(211, 86, 86));
                GuideMetricsText.Text = LocalizationService.T("CalibrationGuideNoFace");
                return;
            }

            // Green when the caller reports alignment, amber when a face is seen but the alignment
            // is not ready.
            Color accent = alignmentReady
                ? Color.FromRgb(46, 150, 86)
                : Color.FromRgb(214, 140, 36);
            SetGuideBrush(accent);

            // faceWidthRatio is used as the share of the frame the face spans. For example, 0.5
            // reads as too close, 0.05 as too far, and 0.3 as fine. Exactly 0.44 or 0.11 still
            // counts as fine because the comparisons are strict.
            string distance = faceWidthRatio > 0.44
                ? LocalizationService.T("CalibrationGuideTooClose")
                : faceWidthRatio < 0.11
                    ? LocalizationService.T("CalibrationGuideTooFar")
                    : LocalizationService.T("CalibrationGuideDistanceOk");
            // Two or more eyes give the two-eyes text. An EyeCount of zero or below gives the
            // no-eyes text.
            string eyes = analysis.EyeCount >= 2
                ? LocalizationService.T("CalibrationGuideEyesTwo")
                : analysis.EyeCount == 1
                    ? LocalizationService.T("CalibrationGuideEyesOne")
                    : LocalizationService.T("CalibrationGuideEyesNone");
            GuideMetricsText.Text = $"{distance} · {eyes} · {analysis.Confidence}%";
        }

        /// <summary>
        /// One brush is shared by the preview border and every overlay shape, so they always change
        /// colour together.
        /// </summary>
        private void SetGuideBrush(Color color)
        {
            SolidColorBrush brush = new(color);
            PreviewBorder.BorderBrush = brush;
            GuideSafeFrame.Stroke = brush;
            GuideCenterLine.Stroke = brush;
            GuideHeadEllipse.Stroke = brush;
            GuideEyeLine.Stroke = brush;
            GuideShoulderPath.Stroke = brush;
            GuideSpinePath.Stroke = brush;
        }

        public void ShowPreparation()
        {
            _state = GuideState.Preparation;
            SetVisiblePanel(PreparationPanel);
            SetStep(1);
            PrimaryButton.IsEnabled = true;
            PrimaryButtonText.Text = LocalizationService.T("CalibrationStartAction");
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            FooterHintText.Text = LocalizationService.T("CalibrationFooterHint");
            GuideStatusText.Text = LocalizationService.T("CalibrationGuideWaiting");
        }

        /// <summary>
        /// Only the face check is shown as needing review with a warning colour. The other four
        /// checks fall back to an optional label in secondary text, so failing them reads as
        /// advisory.
        /// </summary>
        public void ShowPrecheck(bool faceOk, bool eyesOk, bool confidenceOk, bool lightOk, bool shouldersOk, string advice, int progressPercent)
        {
            _state = GuideState.Checking;
            SetVisiblePanel(PrecheckPanel);
            SetStep(1);
            PrimaryButton.IsEnabled = false;
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            PrecheckFaceValue.Text = StatusText(faceOk);
            PrecheckEyesValue.Text = StatusTextOptional(eyesOk);
            PrecheckConfidenceValue.Text = StatusTextOptional(confidenceOk);
            PrecheckLightValue.Text = StatusTextOptional(lightOk);
            PrecheckShoulderValue.Text = StatusTextOptional(shouldersOk);
            PrecheckAdviceText.Text = advice;
            PrecheckFaceValue.Foreground = StatusBrush(faceOk);
            PrecheckEyesValue.Foreground = StatusBrushOptional(eyesOk);
            PrecheckConfidenceValue.Foreground = StatusBrushOptional(confidenceOk);
            PrecheckLightValue.Foreground = StatusBrushOptional(lightOk);
            PrecheckShoulderValue.Foreground = StatusBrushOptional(shouldersOk);
            // Out-of-range input is clamped, so 130 shows as a full bar and -5 as empty.
            PrecheckProgress.Value = Math.Clamp(progressPercent, 0, 100);
            FooterHintText.Text = LocalizationService.T("CalibrationPrecheckHint");
        }

        private static string StatusText(bool ok)
        {
            return ok ? LocalizationService.T("StatusReady") : LocalizationService.T("StatusReview");
        }

        private static string StatusTextOptional(bool ok)
        {
            return ok ? LocalizationService.T("StatusReady") : LocalizationService.T("StatusOptional");
        }

        private static Brush StatusBrush(bool ok)
        {
            return ok
                ? ThemeBrush("GoodBrush", Color.FromRgb(46, 150, 86))
                : ThemeBrush("WarningBrush", Color.FromRgb(214, 140, 36));
        }

        private static Brush StatusBrushOptional(bool ok)
        {
            return ok
                ? ThemeBrush("GoodBrush", Color.FromRgb(46, 150, 86))
                : ThemeBrush("TextSecondaryBrush", Color.FromRgb(116, 112, 126));
        }

        /// <summary>
        /// The Cancel button is left as the precheck set it, so the user can still abort during the
        /// countdown.
        /// </summary>
        public void ShowCountdown(int seconds)
        {
            _state = GuideState.Countdown;
            SetVisiblePanel(CountdownPanel);
            SetStep(2);
            // Zero or negative values show as 1, so the label never reads 0 or below.
            CountdownText.Text = Math.Max(1, seconds).ToString();
            PrimaryButton.IsEnabled = false;
            FooterHintText.Text = LocalizationService.T("CalibrationDoNotMoveHint");
        }

        /// <summary>
        /// With attempt and maxAttempts left at their defaults the short phase text is used,
        /// without the attempt numbers.
        /// </summary>
        public void ShowCapturing(int current, int total, int attempt = 0, int maxAttempts = 0, string? detail = null)
        {
            _state = GuideState.Capturing;
            SetVisiblePanel(CapturePanel);
            SetStep(2);
            CaptureTitleText.Text = LocalizationService.T("CalibrationMeasuringNow");
            CaptureInstructionText.Text = LocalizationService.T("CalibrationHoldPosture");
            CalibrationProgress.IsIndeterminate = false;
            // Guards the division. With total 0, current 3 divides by 1 and the bar clamps to 100,
            // while the text still shows the raw 3 and 0. With current 3 and total 10 the bar is
            // at 30.
            int safeTotal = Math.Max(1, total);
            CalibrationProgress.Value = Math.Clamp(current * 100.0 / safeTotal, 0, 100);
            SampleProgressText.Text = string.Format(LocalizationService.T("CalibrationSampleProgress"), current, total);
            CapturePhaseText.Text = maxAttempts <= 0
                ? string.Format(LocalizationService.T("CalibrationCapturePhaseShort"), current, total)
                : string.Format(LocalizationService.T("CalibrationCapturePhase"), current, total, Math.Min(attempt, maxAttempts), maxAttempts);
            CaptureDetailText.Text = string.IsNullOrWhiteSpace(detail)
                ? LocalizationService.T("CalibrationCaptureDetail")
                : detail;
            PrimaryButton.IsEnabled = false;
            FooterHintText.Text = LocalizationService.T("CalibrationDoNotMoveHint");
        }

        /// <summary>
        /// Reuses the capture panel and the Capturing state, so primary clicks are still ignored
        /// while results are computed.
        /// </summary>
        public void ShowProcessing(string title, string phase, string detail, int percent, bool animateToPercent = false)
        {
            _state = GuideState.Capturing;
            SetVisiblePanel(CapturePanel);
            SetStep(2);
            CaptureTitleText.Text = title;
            CaptureInstructionText.Text = phase;
            CapturePhaseText.Text = detail;
            CaptureDetailText.Text = LocalizationService.T("CalibrationProcessingPleaseWait");
            // While it animates toward the percent the bar runs indeterminate and its value is left
            // untouched, but the percent text still shows the clamped input.
            CalibrationProgress.IsIndeterminate = animateToPercent;
            if (!animateToPercent)
            {
                CalibrationProgress.Value = Math.Clamp(percent, 0, 100);
            }

            // Shows the clamped input even while the bar is animating.
            SampleProgressText.Text = string.Format(LocalizationService.T("CalibrationProcessingPercent"), Math.Clamp(percent, 0, 100));
            PrimaryButton.IsEnabled = false;
            FooterHintText.Text = LocalizationService.T("CalibrationProcessingFooter");
        }

        /// <summary>
        /// Entering Success makes the next primary click close the window. Hiding Cancel leaves
        /// Done or the window's own close as the only ways out.
        /// </summary>
        public void ShowSuccess(int validSamples, int requestedSamples, int quality)
        {
            _state = GuideState.Success;
            SetVisiblePanel(ResultPanel);
            SetStep(3);
            ResultIconCircle.Background = ThemeBrush("SurfaceAltBrush", Color.FromRgb(232, 246, 237));
            ResultIconText.Text = "✓";
            ResultIconText.Foreground = ThemeBrush("GoodBrush", Color.FromRgb(46, 150, 86));
            ResultTitleText.Text = LocalizationService.T("CalibrationSuccessTitle");
            ResultDetailText.Text = string.Format(LocalizationService.T("CalibrationSuccessDetail"), validSamples, requestedSamples);
            // 85 and above is excellent and 70 to 84 is good; anything lower is fair. A quality of
            // 72 shows "72% · " followed by the good label.
            string qualityLabel = quality >= 85 ? LocalizationService.T("CalibrationQualityExcellent") : quality >= 70 ? LocalizationService.T("CalibrationQualityGood") : LocalizationService.T("CalibrationQualityFair");
            QualityText.Text = $"{quality}% · {qualityLabel}";
            QualityPanel.Visibility = Visibility.Visible;
            PrimaryButtonText.Text = LocalizationService.T("CalibrationDoneAction");
            PrimaryButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Collapsed;
            FooterHintText.Text = LocalizationService.T("CalibrationSuccessHint");
            SetGuideBrush(Color.FromRgb(46, 150, 86));
            GuideStatusText.Text = LocalizationService.T("CalibrationGuideLocked");
        }

        /// <summary>
        /// Entering Failure lets the next primary click run the delegate again with the same token.
        /// Cancel stays available to leave instead.
        /// </summary>
        public void ShowFailure(string message)
        {
            _state = GuideState.Failure;
            SetVisiblePanel(ResultPanel);
            SetStep(3);
            ResultIconCircle.Background = ThemeBrush("SurfaceAltBrush", Color.FromRgb(252, 238, 226));
            ResultIconText.Text = "!";
            ResultIconText.Foreground = ThemeBrush("WarningBrush", Color.FromRgb(214, 140, 36));
            ResultTitleText.Text = LocalizationService.T("CalibrationFailedTitle");
            ResultDetailText.Text = message;
            QualityPanel.Visibility = Visibility.Collapsed;
            PrimaryButtonText.Text = LocalizationService.T("CalibrationRetryAction");
            PrimaryButton.IsEnabled = true;
            CancelButton.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            FooterHintText.Text = LocalizationService.T("CalibrationRetryHint");
            SetGuideBrush(Color.FromRgb(214, 140, 36));
        }

        /// <summary>
        /// Matches by reference, so exactly one of the five panels is shown when one of them is
        /// passed. Any other element collapses them all.
        /// </summary>
        private void SetVisiblePanel(UIElement panel)
        {
            PreparationPanel.Visibility = ReferenceEquals(panel, PreparationPanel) ? Visibility.Visible : Visibility.Collapsed;
            PrecheckPanel.Visibility = ReferenceEquals(panel, PrecheckPanel) ? Visibility.Visible : Visibility.Collapsed;
            CountdownPanel.Visibility = ReferenceEquals(panel, CountdownPanel) ? Visibility.Visible : Visibility.Collapsed;
            CapturePanel.Visibility = ReferenceEquals(panel, CapturePanel) ? Visibility.Visible : Visibility.Collapsed;
            ResultPanel.Visibility = ReferenceEquals(panel, ResultPanel) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Marks each step up to the given one as done or active, and only the matching step as
        /// active. For example, step 2 colours circles 1 and 2 with the accent, highlights label 2,
        /// and leaves step 3 grey.
        /// </summary>
        private void SetStep(int step)
        {
            SetStepVisual(Step1Circle, Step1Text, step >= 1, step == 1);
            SetStepVisual(Step2Circle, Step2Text, step >= 2, step == 2);
            SetStepVisual(Step3Circle, Step3Text, step >= 3, step == 3);
        }

        /// <summary>
        /// The active label gets the accent colour and semibold weight. Earlier steps get primary
        /// text and later steps get secondary text.
        /// </summary>
        private static void SetStepVisual(Border circle, TextBlock text, bool completedOrActive, bool active)
        {
            circle.Background = completedOrActive
                ? ThemeBrush("AccentBrush", Color.FromRgb(110, 86, 207))
                : ThemeBrush("SurfaceAltBrush", Color.FromRgb(230, 227, 237));
            // The number inside the circle is recoloured only when the circle's direct child is a
            // TextBlock. Any other content keeps its own colour.
            if (circle.Child is TextBlock numberText)
            {
                numberText.Foreground = completedOrActive
                    ? ThemeBrush("OnAccentBrush", Color.FromRgb(255, 255, 255))
                    : ThemeBrush("TextSecondaryBrush", Color.FromRgb(119, 116, 129));
            }

            text.Foreground = active
                ? ThemeBrush("AccentBrush", Color.FromRgb(90, 69, 184))
                : completedOrActive
                    ? ThemeBrush("TextPrimaryBrush", Color.FromRgb(76, 72, 86))
                    : ThemeBrush("TextSecondaryBrush", Color.FromRgb(119, 116, 129));
            text.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        /// <summary>
        /// Looks the key up in application resources so the theme can override it. A new solid
        /// brush of the fallback colour is used when there is no current Application, the key is
        /// missing, or the resource is not a Brush.
        /// </summary>
        private static Brush ThemeBrush(string key, Color fallback)
        {
            return Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
        }
    }
}
