/*
 * Calibrates the analyzer on the face photo and then feeds twenty frames, one per simulated
 * second, through presence context, the stability filter and every monitor into
 * DailyStatisticsService. The day's totals are then checked: first after ten frames of the
 * untouched photo, then after ten frames of a tilted copy. Each frame gets its own activity
 * snapshot. Monitoring time, keystrokes and issue seconds therefore come out as whole numbers that
 * can be traced frame by frame.
 */
using ErgoWatchPro.Activity;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using ErgoWatchPro.Statistics;
using ErgoWatchPro.Vision;
using OpenCvSharp;
using static ErgoWatchPro.Tests.PostureAnalyzerTests;
using static ErgoWatchPro.Tests.TestData;

namespace ErgoWatchPro.Tests;

/// <summary>
/// xUnit runs the tests of one named collection one after another, so this class does not run in
/// parallel with other AppData tests.
/// </summary>
[Collection("AppData")]
public sealed class MonitoringPathTests : AppDataFolder
{
    /// <summary>
    /// Frames of the face photo through the chain as MainWindow.ProcessFrameAsync joins it, after the
    /// resets of StartMonitoringAsync, ending in today's statistics.
    /// </summary>
    [X64Fact]
    public void PhotoFrames_ThroughProcessFrameChain_FillTodaysStatistics()
    {
        using var photo = Cv2.ImRead(Photo);
        var settings = new AppSettings();
        using var analyzer = NewAnalyzer();
        var samples = Enumerable.Range(0, 6).Select(_ => photo.Clone()).ToList();
        // Six identical copies make the photo itself the baseline, so untouched frames later come
        // out CORRECTA. Loading the saved calibration afterwards makes the analyzer judge from the
        // saved settings.
        analyzer.SaveCalibration(settings, analyzer.Calibrate(samples, settings, CancellationToken.None, null).QualityScore);
        samples.ForEach(f => f.Dispose());
        analyzer.LoadCalibration(settings);

        var (presence, filter, breaks, visualHealth) = (new PresenceContextService(), new PostureStabilityFilter(), new ErgonomicBreakEngine(), new VisualHealthMonitor());
        var (drift, learning, flexion, movement) = (new PostureDriftMonitor(), new CorrectionLearningService(), new MarkedFlexionMonitor(), new PosturalMovementMonitor());
        var (respiratory, glasses) = (new RespiratoryProtectionMonitor(), new GlassesReminderMonitor());
        var stats = new DailyStatisticsService();
        Inside(stats.HistoryDirectory);
        var start = Act(0);
        breaks.Reset(start.Timestamp, start);
        visualHealth.Reset(start.Timestamp);
        // Everything starts at second 0 with a keystroke baseline of 0; the first frame, at second
        // 1, therefore adds exactly one second.
        stats.ResetSessionBaseline(start, 0, start.Timestamp);

        var second = 0;
        void Frames(Mat frame, int count)
        {
            for (var i = 0; i < count; i++)
            {
                // The keystroke counter is cumulative, three per second, so after ten frames it
                // reads 30 against the baseline of 0, the Keystrokes value asserted below.
                var activity = Act(++second, keys: 3 * second);
                // As in ProcessFrameAsync, the analyzer draws its preview on a copy of the camera frame.
                using var copy = frame.Clone();
                var raw = analyzer.Analyze(copy, settings, settings.ShowCameraPreview, false, false);
                var contextualRaw = presence.Apply(raw, activity, settings);
                // The smoothed analysis drives breaks, statistics and the posture monitors, while
                // visual health below receives the unsmoothed contextual frame.
                var analysis = filter.Apply(contextualRaw, settings.PostureSmoothingWindow, settings.MinimumPostureConfidence, settings.PresenceGraceMilliseconds);
                var breakStatus = breaks.Update(analysis, activity, settings);
                var visual = visualHealth.Update(contextualRaw, settings, activity.Timestamp);
                // The respiratory and glasses monitors get UTC timestamps; the other monitors get
                // the local activity time.
                stats.Update(analysis, activity, visual,
                    respiratory.Update(analysis, settings, activity.Timestamp.ToUniversalTime()),
                    glasses.Update(analysis, settings, activity.Timestamp.ToUniversalTime()), breakStatus,
                    drift.Update(analysis, settings, activity.Timestamp), learning.Update(analysis, settings, activity.Timestamp),
                    flexion.Update(analysis, settings, activity.Timestamp), movement.Update(analysis, settings, activity.Timestamp), settings);
            }
        }

        Frames(photo, 10);
        var straight = stats.GetToday();
        // Ten straight frames: every monitored second is a correct-posture second and none is a
        // head issue.
        Assert.Equal((10d, 10d, 0d), (straight.MonitoringSeconds, straight.CorrectPostureSeconds, straight.HeadIssueSeconds));
        Assert.Equal((10, 30L), (straight.PostureSamples, straight.Keystrokes));
        Assert.InRange(straight.AveragePostureScore, 80, 100);
        // All ten seconds form one unbroken work stretch.
        Assert.Equal(10, straight.MaxContinuousWorkSeconds);

        // The head tilted: the filter keeps CORRECTA until the tilted frames hold its 7-frame majority
        // (the 4th one); from then on each second is a head or shoulder issue.
        using var tilted = Warp(photo, 15, 1);
        Frames(tilted, 10);
        var day = stats.GetToday();
        // 13 correct seconds are the 10 straight ones plus the 3 tilted frames the filter still
        // voted CORRECTA; the other 7 tilted seconds are issue seconds.
        Assert.Equal((20d, 20, 13d), (day.MonitoringSeconds, day.PostureSamples, day.CorrectPostureSeconds));
        Assert.Equal(7, day.ImprovePostureSeconds + day.BadPostureSeconds);
        // At least one of those seconds has to be blamed on the head.
        Assert.InRange(day.HeadIssueSeconds, 1, 7);
        Assert.Equal(7, day.HeadIssueSeconds + day.ShoulderIssueSeconds); // frames without both eyes: the shoulders lead
        // The tilted frames pull down the running average score.
        Assert.True(day.AveragePostureScore < straight.AveragePostureScore);
    }
}
