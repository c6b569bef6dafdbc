/*
 * Tests the ergonomic monitors one at a time: the break engine's stand, wrist and
 * sustained-posture alerts, the glove reminder, correction learning, marked flexion, postural
 * movements and posture drift. Each monitor is fed a time-ordered run of poses and activity
 * samples. The assertions check both when an alert fires and that it does not fire again within
 * the same episode or cycle. Settings keep their defaults unless a test switches a feature, so the
 * thresholds traced below come from those defaults.
 */
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using static ErgoWatchPro.Tests.TestData;

namespace ErgoWatchPro.Tests;

public sealed class ErgonomicsTests
{
    private readonly AppSettings _settings = new();
    private static readonly PostureAnalysis HeadDown = Pose("REVISAR POSTURA", "HEAD_DOWN", 50);

    [Fact]
    public void BreakEngine_StandAlertOncePerCycle_AndAbsenceWithIdleInputIsAFullBreak()
    {
        var engine = new ErgonomicBreakEngine();
        engine.Reset(At(0), Act(0));
        Assert.False(engine.Update(Pose(), Act(49 * 60), _settings).StandBreakDue);
        Assert.True(engine.Update(Pose(), Act(50 * 60), _settings).StandBreakDue);
        // With the default 50-minute interval, 49 min is not yet due, 50 min is due, and 51 min is
        // not reported again in the same cycle.
        Assert.False(engine.Update(Pose(), Act(51 * 60), _settings).StandBreakDue);

        const int t = 54 * 60;
        Assert.False(engine.Update(Absent, Act(t, idleSeconds: 600), _settings).BreakRegistered); // just left
        Assert.False(engine.Update(Absent, Act(t + 240, idleSeconds: 10), _settings).BreakRegistered); // typing off camera
        Assert.True(engine.Update(Absent, Act(t + 250, idleSeconds: 200), _settings).BreakRegistered);
        Assert.False(engine.Update(Absent, Act(t + 260, idleSeconds: 210), _settings).BreakRegistered); // reported once

        var back = engine.Update(Pose(), Act(t + 320), _settings);
        // Continuous work counts from the last absent frame, so (t+320) - (t+260) = 60 s.
        Assert.Equal(TimeSpan.FromSeconds(60), back.ContinuousWork);
        Assert.True(engine.Update(Pose(), Act(t + 260 + 50 * 60), _settings).StandBreakDue); // re-armed
    }

    /// <summary>
    /// Each row reaches only one wrist limit: 3000 keys, 1500 m of mouse travel, or 30 minutes, all
    /// in the first frame after Reset.
    /// </summary>
    [Theory]
    [InlineData(3000, 0, 60)]
    [InlineData(0, 1500, 60)]
    [InlineData(0, 0, 30 * 60)]
    public void BreakEngine_WristAlertOnAnyLimit_AndIdleInputResetsCounters(long keys, double meters, int seconds)
    {
        var engine = new ErgonomicBreakEngine();
        engine.Reset(At(0), Act(0));
        // The same frame with wrist breaks off must not fire. Because the next call repeats this
        // frame, the disabled call must not use up the alert either.
        Assert.False(engine.Update(Pose(), Act(seconds, keys: keys, meters: meters), new AppSettings { EnableWristBreaks = false }).WristBreakDue);
        var due = engine.Update(Pose(), Act(seconds, keys: keys, meters: meters), _settings);
        Assert.True(due.WristBreakDue);
        Assert.Equal(100, due.WristLoadScore);
        // One second later the limit is still exceeded, but the alert is not repeated.
        Assert.False(engine.Update(Pose(), Act(seconds + 1, keys: keys, meters: meters), _settings).WristBreakDue);

        // 90 s of idle input counts as a wrist rest, and the counters drop to zero although the
        // session totals are unchanged.
        var rested = engine.Update(Pose(), Act(seconds + 2, idleSeconds: 90, keys: keys, meters: meters), _settings);
        Assert.Equal(0, rested.KeystrokesSinceWristBreak);
        Assert.Equal(0, rested.WristLoadScore);
    }

    [Fact]
    public void BreakEngine_SustainedPostureAlertRepeats_AndNeedsSteadyRecoveryAndConfidence()
    {
        var engine = new ErgonomicBreakEngine();
        engine.Reset(At(0), Act(0));
        engine.Update(HeadDown, Act(0), _settings);
        var early = engine.Update(HeadDown, Act(14), _settings);
        Assert.False(early.PostureAlertDue);
        // At 14 s of head-down the alert is 1 s away, which puts the sustained threshold at 15 s.
        Assert.Equal(TimeSpan.FromSeconds(1), early.NextPostureReminder);
        Assert.Equal("HEAD_DOWN", early.SustainedPostureIssue);
        Assert.True(engine.Update(HeadDown, Act(15), _settings).PostureAlertDue);
        Assert.False(engine.Update(HeadDown, Act(30), _settings).PostureAlertDue);
        engine.Update(Pose(), Act(31), _settings); // one good frame keeps the episode
        Assert.True(engine.Update(HeadDown, Act(45), _settings).PostureAlertDue); // repeat interval 30 s

        engine.Update(Pose(), Act(46), _settings);
        // The good frames at 46 s and 47.5 s give 1.5 s of steady recovery, which clears the
        // sustained issue.
        Assert.Equal("", engine.Update(Pose(), Act(47.5), _settings).SustainedPostureIssue);

        // Frames at confidence 50 are not measurable, so 30 s of them raise no alert.
        var unsure = HeadDown with { Confidence = 50 };
        engine.Update(unsure, Act(50), _settings);
        var ignored = engine.Update(unsure, Act(80), _settings);
        Assert.False(ignored.PostureMeasurable);
        Assert.False(ignored.PostureAlertDue);
    }

    [Fact]
    public void BreakEngine_ShortMeasurementLossPausesPostureTimer_LongerLossResetsIt()
    {
        var engine = new ErgonomicBreakEngine();
        var limited = Pose("LIMITADA", "FACE_NOT_MEASURABLE");
        engine.Reset(At(0), Act(0));
        engine.Update(HeadDown, Act(0), _settings);
        engine.Update(HeadDown, Act(10), _settings);
        engine.Update(limited, Act(11), _settings);
        // The duration is 11 s at 13 s: 0-11 counts, and the 2 s from the limited frame to the
        // next head-down frame are left out while the episode is kept.
        Assert.Equal(TimeSpan.FromSeconds(11), engine.Update(HeadDown, Act(13), _settings).SustainedPostureDuration);
        Assert.False(engine.Update(HeadDown, Act(16), _settings).PostureAlertDue);
        // 11 s plus 3 s to 16 gives 14 s, and 17 s reaches the 15 s threshold and alerts.
        Assert.True(engine.Update(HeadDown, Act(17), _settings).PostureAlertDue);

        engine.Update(limited, Act(20), _settings);
        // Measurement is lost from 17 s to 21 s, longer than the 10-13 s gap above, so the
        // duration starts over.
        Assert.Equal(TimeSpan.Zero, engine.Update(HeadDown, Act(21), _settings).SustainedPostureDuration);
    }

    [Fact]
    public void GloveReminder_OnFirstTypingAndAfterIdleGap_RespectingCooldown()
    {
        var glove = new KeyboardGloveReminder();
        var on = new AppSettings { EnableKeyboardGloveReminder = true };
        glove.Reset(Act(0));
        // The first keys after Reset count as first typing and remind at once.
        Assert.True(glove.Update(Act(0, keys: 5), on));
        Assert.False(glove.Update(Act(60, keys: 10), on)); // same session
        Assert.False(glove.Update(Act(120, keys: 10), on)); // no new keys
        Assert.False(glove.Update(Act(15 * 60, keys: 20), on)); // idle gap, but inside the cooldown
        // New keys at 80 minutes come after the cooldown from the reminder at 0, so the reminder
        // fires again.
        Assert.True(glove.Update(Act(80 * 60, keys: 30), on));

        // Keys typed while disabled are not new typing once it is turned on.
        glove.Update(Act(200 * 60, keys: 500), _settings);
        Assert.False(glove.Update(Act(201 * 60, keys: 500), on));
    }

    [Fact]
    public void CorrectionLearning_CountsImprovementsWithin90Seconds()
    {
        var learning = new CorrectionLearningService();
        var deviation = Pose("MEJORABLE", "HEAD_DOWN", 58);
        // An uncalibrated state offers no correction opportunity.
        Assert.Equal(0, learning.Update(deviation with { State = "SIN CALIBRAR" }, _settings, At(-5)).Opportunities);
        learning.Update(deviation, _settings, At(0));
        learning.Update(Pose("MEJORABLE", "NECK_LEFT", 50), _settings, At(10)); // pending episode is kept
        // A score rise from 58 to 70 on the same issue, 30 s after the deviation, is a correction:
        // 1 of 1, 100 percent.
        var corrected = learning.Update(deviation with { Score = 70 }, _settings, At(30));
        Assert.Equal(new CorrectionLearningSnapshot(1, 1, 100, "HEAD_DOWN"), corrected);

        learning.Update(deviation, _settings, At(40));
        learning.Update(deviation with { FaceDetected = false, Score = 90 }, _settings, At(50)); // absence resolves nothing
        var late = learning.Update(Pose(), _settings, At(131));
        // The deviation at 40 s is resolved only at 131 s, 91 s later and past the 90 s window, so
        // it gives 1 of 2, 50 percent.
        Assert.Equal(new CorrectionLearningSnapshot(2, 1, 50, "HEAD_DOWN"), late);
        // A new deviation after the resolved one opens a third opportunity.
        Assert.Equal(3, learning.Update(deviation, _settings, At(140)).Opportunities);
    }

    [Fact]
    public void MarkedFlexion_ConfirmedAfterMinimumSeconds_CountedOncePerEpisode()
    {
        var flexion = new MarkedFlexionMonitor();
        var down = Pose(pitch: 20);
        // Pitch 20 is timed from 0 s but becomes active only at 3 s, and the start is reported on
        // that frame.
        Assert.False(flexion.Update(down, _settings, At(0)).Active);
        var started = flexion.Update(down, _settings, At(3));
        Assert.True(started.Active && started.EventStarted);
        var held = flexion.Update(down, _settings, At(5));
        // The episode has lasted 5 s, counted from its first frame at 0, and its start is not
        // reported again.
        Assert.Equal(new MarkedFlexionSnapshot(true, false, TimeSpan.FromSeconds(5), 1), held);

        Assert.False(flexion.Update(down.NoEyes(), _settings, At(6)).Active); // lost eyes end the episode
        Assert.False(flexion.Update(down, _settings, At(7)).Active);
        // Restarted at 7 s, the second episode is confirmed at 10 s after 3 s and raises the count
        // to 2.
        Assert.Equal(new MarkedFlexionSnapshot(true, true, TimeSpan.FromSeconds(3), 2), flexion.Update(down, _settings, At(10)));
        // Pitch 17 does not keep the episode going.
        Assert.False(flexion.Update(Pose(pitch: 17), _settings, At(11)).Active);
    }

    /// <summary>
    /// Feeds one pose per value, step seconds apart, and returns the last snapshot. t is passed by
    /// ref so a test can chain sequences on one timeline and jump it between them.
    /// </summary>
    private PosturalMovementSnapshot Feed(PosturalMovementMonitor monitor, ref double t, double step,
        Func<double, PostureAnalysis> pose, params double[] values)
    {
        var last = PosturalMovementSnapshot.Empty;
        foreach (var v in values)
        {
            last = monitor.Update(pose(v), _settings, At(t));
            t += step;
        }
        return last;
    }

    [Fact]
    public void PosturalMovements_CountTurnsAndTilts()
    {
        var monitor = new PosturalMovementMonitor();
        double t = 0;
        // Each side is held for two frames with a return to centre between them: 0, 12, 12, 0,
        // -12, -12, 0.
        var turn = Feed(monitor, ref t, 1, v => Pose(yaw: v), 0, 12, 12, 0, -12, -12, 0);
        Assert.True(turn.EventCompleted);
        Assert.Equal("TURN", turn.LastMovementType);
        var tilt = Feed(monitor, ref t, 1, v => Pose(roll: v), 10, 10, 0, -10, -10, 0);
        // The tilt adds a second movement, which is counted under lateral tilts.
        Assert.Equal((2, 1, 1, "TILT"), (tilt.TotalMovements, tilt.HeadTurnMovements, tilt.LateralTiltMovements, tilt.LastMovementType));
    }

    [Fact]
    public void PosturalMovements_IgnoreSpikesQuickRepeatsAndStaleSequences()
    {
        var monitor = new PosturalMovementMonitor();
        double t = 0;
        Func<double, PostureAnalysis> yaw = v => Pose(yaw: v);
        // Each side appears for a single half-second frame, so no movement is counted.
        Assert.Equal(0, Feed(monitor, ref t, 0.5, yaw, 0, 12, 0, -12, 0, 12, 0, -12, 0).TotalMovements);
        Assert.Equal(1, Feed(monitor, ref t, 0.5, yaw, 12, 12, 0, -12, -12, 0).TotalMovements);
        var quick = Feed(monitor, ref t, 0.5, yaw, 12, 12, 0, -12, -12, 0); // 3 s after the last one
        Assert.False(quick.EventCompleted);
        Feed(monitor, ref t, 0.5, yaw, 12, 12, 0);
        t += 26; // the opposite side comes too late
        Assert.Equal(1, Feed(monitor, ref t, 0.5, yaw, -12, -12, 0).TotalMovements);
    }

    [Fact]
    public void PostureDrift_AlertsOnceWhenScoreDropsOverTheWindow()
    {
        var drift = new PostureDriftMonitor();
        PostureDriftSnapshot last = new(false, 0, TimeSpan.Zero, false);
        for (var i = 0; i < 60; i++)
            last = drift.Update(Pose(score: i < 30 ? 90 : 70), _settings, At(i * 5));
        Assert.False(last.IsDrifting); // 295 s observed, the minimum is 5 minutes

        var due = drift.Update(Pose(score: 70), _settings, At(300));
        // At 300 s the 5-minute window is full and the score has dropped 90 - 70 = 20, so drift is
        // reported with its alert due.
        Assert.Equal(new PostureDriftSnapshot(true, 20, TimeSpan.FromMinutes(5), true), due);
        Assert.False(drift.Update(Pose(score: 70), _settings, At(302)).AlertDue); // between samples
        var still = drift.Update(Pose(score: 70), _settings, At(305));
        Assert.True(still.IsDrifting);
        Assert.False(still.AlertDue);
        // A LIMITADA frame reports no drift.
        Assert.False(drift.Update(Pose("LIMITADA"), _settings, At(310)).IsDrifting);
    }
}
