/*
 * Unit tests for the per-frame monitors: glasses reminder, respiratory protection, visual health
 * (blinks, eye closure, lighting, visual breaks) and PostureStabilityFilter. Each test makes a
 * fresh monitor and feeds it TestData poses at chosen timestamps. It then checks streak lengths,
 * reminders and their cooldowns at exact boundary seconds. Only the last test depends on real
 * elapsed time, through Thread.Sleep.
 */
using ErgoWatchPro.Models;
using ErgoWatchPro.Vision;
using static ErgoWatchPro.Tests.TestData;

namespace ErgoWatchPro.Tests;

public sealed class VisionMonitorTests
{
    private readonly AppSettings _settings = new();
    private static readonly PostureAnalysis NoGlasses = Pose() with { GlassesEstimate = "PROBABLE_NO_GLASSES" };
    /// <summary>
    /// Both flags are on; the theory below shows that without them the state is DISABLED or
    /// MANUAL_ACTIVE.
    /// </summary>
    private static readonly AppSettings GlassesOn = new() { EnableGlassesReminder = true, EnableGlassesCameraEstimate = true };

    [Fact]
    public void Glasses_ReminderAfterMissingSeconds_ThenCooldown()
    {
        var glasses = new GlassesReminderMonitor();
        glasses.Update(NoGlasses, GlassesOn, At(0));
        // The streak is counted from the first missing frame at 0, so 14 s is short and 15 s makes
        // the reminder due.
        Assert.False(glasses.Update(NoGlasses, GlassesOn, At(14)).ReminderDue);
        var due = glasses.Update(NoGlasses, GlassesOn, At(15));
        Assert.True(due.ReminderDue);
        Assert.Equal(TimeSpan.FromSeconds(15), due.MissingDuration);
        // Still missing at 60 s, but no reminder so soon after the one at 15 s.
        Assert.False(glasses.Update(NoGlasses, GlassesOn, At(60)).ReminderDue);

        glasses.Update(Pose(), GlassesOn, At(61)); // glasses back on end the streak
        Assert.Equal(TimeSpan.Zero, glasses.Update(NoGlasses, GlassesOn, At(62)).MissingDuration);
        // The streak restarted at 62 s; by 15 + 30·60 s, thirty minutes after the first reminder,
        // the cooldown is over and a reminder is due again.
        Assert.True(glasses.Update(NoGlasses, GlassesOn, At(15 + 30 * 60)).ReminderDue);
    }

    [Fact]
    public void Glasses_ShortUncertaintyKeepsTheStreak_LongerOneRestartsIt()
    {
        var glasses = new GlassesReminderMonitor();
        var unsure = Pose() with { GlassesEstimate = "UNCERTAIN" };
        glasses.Update(NoGlasses, GlassesOn, At(0));
        glasses.Update(unsure, GlassesOn, At(5));
        glasses.Update(unsure, GlassesOn, At(6));
        // Uncertain frames from 5 s until the confirming frame at 7 s, a 2 s gap, keep the streak
        // running from 0, giving 7 s.
        Assert.Equal(TimeSpan.FromSeconds(7), glasses.Update(NoGlasses, GlassesOn, At(7)).MissingDuration);
        glasses.Update(unsure, GlassesOn, At(8));
        glasses.Update(unsure, GlassesOn, At(10.5));
        // Uncertainty from 8 s to the confirming frame at 11 s is 3 s, which is too long, so the
        // streak starts again at zero.
        Assert.Equal(TimeSpan.Zero, glasses.Update(NoGlasses, GlassesOn, At(11)).MissingDuration);
    }

    /// <summary>
    /// Rows show, in order, that a disabled reminder, a disabled camera estimate or a missing
    /// person decides the state before the estimate does, and that NO_FACE reads as UNCERTAIN.
    /// </summary>
    [Theory]
    [InlineData(false, true, true, "PROBABLE_NO_GLASSES", "DISABLED")]
    [InlineData(true, false, true, "PROBABLE_NO_GLASSES", "MANUAL_ACTIVE")]
    [InlineData(true, true, false, "PROBABLE_NO_GLASSES", "NO_PERSON")]
    [InlineData(true, true, true, "NO_FACE", "UNCERTAIN")]
    [InlineData(true, true, true, "PROBABLE_GLASSES", "PROBABLE_GLASSES")]
    public void Glasses_StateFollowsSettingsPresenceAndEstimate(bool reminder, bool camera, bool person, string estimate, string expected)
    {
        var settings = new AppSettings { EnableGlassesReminder = reminder, EnableGlassesCameraEstimate = camera };
        var frame = Pose() with { PersonDetected = person, GlassesEstimate = estimate };
        // One Update on a fresh monitor is enough to read the state.
        var snapshot = new GlassesReminderMonitor().Update(frame, settings, At(0));
        Assert.Equal(expected, snapshot.State);
    }

    [Fact]
    public void Mask_MedianSmoothsSingleFrames_AndRemindsAfterNoCoverSeconds()
    {
        var settings = new AppSettings { EnableRespiratoryProtectionMode = true, EnableMaskCameraEstimate = true };
        var mask = new RespiratoryProtectionMonitor();
        var masked = Pose(cover: 90);
        var bare = Pose(cover: 30);
        mask.Update(masked, settings, At(0));
        mask.Update(masked, settings, At(1));
        // Covers of 90, 90 and 30 have a median of 90, so one bare frame still reads as covered.
        Assert.Equal("PROBABLE_COVER", mask.Update(bare, settings, At(2)).State);
        Assert.Equal("UNCERTAIN", mask.Update(bare with { Confidence = 40 }, settings, At(3)).State); // not added
        // Two covered and two bare samples still read as cover.
        Assert.Equal("PROBABLE_COVER", mask.Update(bare, settings, At(4)).State);
        // The third bare sample tips the median down to the bare level.
        Assert.Equal("NO_COVER", mask.Update(bare, settings, At(5)).State);
        Assert.False(mask.Update(bare, settings, At(16)).ReminderDue);
        // The reminder fires at 17 s and not again at 18 s.
        Assert.True(mask.Update(bare, settings, At(17)).ReminderDue);
        Assert.False(mask.Update(bare, settings, At(18)).ReminderDue);

        // A cover of 70 falls between the bare and covered levels.
        Assert.Equal("UNCERTAIN", new RespiratoryProtectionMonitor().Update(Pose(cover: 70), settings, At(0)).State);
    }

    [Fact]
    public void Visual_BlinkCountsOnlyShortGapsWithSteadyFace()
    {
        var visual = new VisualHealthMonitor();
        var open = Pose();
        var shut = open.NoEyes();
        visual.Reset(At(0));
        visual.Update(open, _settings, At(0));
        visual.Update(shut, _settings, At(1));
        // Eyes gone at 1 s and back at 1.2 s, with the face still, count as one blink.
        var blink = visual.Update(open, _settings, At(1.2));
        Assert.Equal((1L, 1), (blink.BlinksSession, blink.BlinksPerMinute));

        visual.Update(shut, _settings, At(2));
        visual.Update(open, _settings, At(3.5)); // 1.5 s: a closure, not a blink
        visual.Update(shut, _settings, At(4));
        // The face moved between frames, so this short gap is not counted.
        visual.Update(open with { FaceCenterYPercent = 60 }, _settings, At(4.2)); // face moved
        var later = visual.Update(open with { FaceCenterYPercent = 60 }, _settings, At(62));
        // The only blink, at 1.2 s, is more than 60 s back, so it leaves the per-minute rate while
        // the session total stays 1.
        Assert.Equal((1L, 0), (later.BlinksSession, later.BlinksPerMinute));
    }

    [Theory]
    [InlineData(false, "CLOSED_ESTIMATE", "CLOSED_LONG")]
    [InlineData(true, "LEFT_EYE_CLOSED", "LEFT_EYE_CLOSED_LONG")]
    public void Visual_ProlongedClosureAlertsOncePerEpisode(bool oneEye, string shortState, string longState)
    {
        var settings = new AppSettings { EnableEyeClosureMonitoring = true };
        var visual = new VisualHealthMonitor();
        // The one-eye case keeps the left eye and drops the right.
        var shut = oneEye ? Pose() with { EyeCount = 1, RightEyeDetected = false } : Pose().NoEyes();
        visual.Reset(At(0));
        visual.Update(Pose(), settings, At(0));
        visual.Update(shut, settings, At(0.1));
        Assert.Equal(shortState, visual.Update(shut, settings, At(0.3)).EyeState);
        // By 1.4 s the eyes have been shut 1.3 s, long enough for the long state and an alert.
        var closed = visual.Update(shut, settings, At(1.4));
        Assert.Equal(longState, closed.EyeState);
        Assert.True(closed.EyeClosureAlertDue);
        Assert.False(visual.Update(shut, settings, At(1.6)).EyeClosureAlertDue);
        // A face shift makes the closure reading unreliable.
        Assert.Equal("UNRELIABLE", visual.Update(shut with { FaceCenterYPercent = 60 }, settings, At(1.8)).EyeState);
    }

    [Fact]
    public void Visual_LightingOutOfRangeForAMinuteAlertsOnce()
    {
        var visual = new VisualHealthMonitor();
        // Brightness 30 reads LOW, 240 HIGH and the default 120 OK.
        var dim = Pose(brightness: 30);
        var glare = Pose(brightness: 240);
        visual.Reset(At(0));
        Assert.Equal("LOW", visual.Update(dim, _settings, At(0)).LightingState);
        Assert.False(visual.Update(dim, _settings, At(59)).LightingAlertDue);
        // The alert comes after 60 s out of range, and only once.
        Assert.True(visual.Update(dim, _settings, At(60)).LightingAlertDue);
        Assert.False(visual.Update(dim, _settings, At(61)).LightingAlertDue);
        Assert.Equal("OK", visual.Update(Pose(), _settings, At(62)).LightingState);
        visual.Update(glare, _settings, At(63));
        // Glare from 63 s to 123 s is another 60 s, so the alert fires again after the return to
        // OK.
        var high = visual.Update(glare, _settings, At(123));
        Assert.True(high.LightingAlertDue && high.LightingState == "HIGH");
    }

    [Fact]
    public void Visual_BreakDueAfterInterval_AndAbsenceOfBreakLengthRestartsCycle()
    {
        var visual = new VisualHealthMonitor();
        visual.Reset(At(0));
        Assert.False(visual.Update(Pose(), _settings, At(1199)).VisualBreakDue);
        // With default settings the visual break falls due at exactly 1200 s and is reported only
        // once.
        var due = visual.Update(Pose(), _settings, At(1200));
        Assert.True(due.VisualBreakDue);
        Assert.Equal(TimeSpan.Zero, due.NextVisualBreak);
        Assert.False(visual.Update(Pose(), _settings, At(1201)).VisualBreakDue);

        visual.Update(Absent, _settings, At(1210));
        visual.Update(Absent, _settings, At(1230)); // 20 s away: a visual break
        // Work counts from the person's return at 1230 s, so at 1240 s it reads 10 s.
        Assert.Equal(TimeSpan.FromSeconds(10), visual.Update(Pose(), _settings, At(1240)).ContinuousVisualWork);
        visual.Update(Absent, _settings, At(1250));
        visual.Update(Absent, _settings, At(1260)); // 10 s away: not enough
        // The 10 s absence did not reset the cycle: work still counts from 1230 s, absence
        // included, giving 40 s.
        Assert.Equal(TimeSpan.FromSeconds(40), visual.Update(Pose(), _settings, At(1270)).ContinuousVisualWork);
    }

    [Fact]
    public void StabilityFilter_VotesStateAndMediansOverWindow()
    {
        var filter = new PostureStabilityFilter();
        var bad = Pose("REVISAR POSTURA", "HEAD_DOWN", 50);
        var good = Pose();
        // The first two frames come back as the same objects, not as voted copies.
        Assert.Same(good, filter.Apply(good, 5, 65)); // too few frames to vote
        Assert.Same(bad, filter.Apply(bad, 5, 65));
        // Frames good, bad, bad: bad wins 2 of 3.
        var voted = filter.Apply(bad, 5, 65);
        Assert.Equal(("REVISAR POSTURA", "HEAD_DOWN", 50), (voted.State, voted.PrimaryIssue, voted.Score));
        filter.Apply(good, 5, 65);
        var settled = filter.Apply(good, 5, 65); // 3 of 5 frames good
        // The score is the median of 90, 50, 50, 90, 90, which is 90.
        Assert.Equal(("CORRECTA", 90), (settled.State, settled.Score));

        var unsure = good with { Confidence = 40 };
        filter.Apply(unsure, 5, 65);
        filter.Apply(unsure, 5, 65);
        // The last five frames are good, good and three at confidence 40, so the median confidence
        // is 40.
        Assert.Equal("LIMITADA", filter.Apply(unsure, 5, 65).State); // median confidence below minimum

        var faceless = filter.Apply(good with { FaceDetected = false }, 5, 65);
        // A frame with no face clears the window as well as being reported.
        Assert.Equal(("LIMITADA", "FACE_NOT_MEASURABLE"), (faceless.State, faceless.PrimaryIssue));
        Assert.Same(good, filter.Apply(good, 5, 65)); // the window started over
    }

    [Fact]
    public void StabilityFilter_BriefAbsenceIsATransition_LongerOneDropsHistory()
    {
        var filter = new PostureStabilityFilter();
        var good = Pose();
        // The window is empty, so the absent frame passes through unchanged.
        Assert.Same(Absent, filter.Apply(Absent, 5, 65, 600)); // nobody seen yet
        filter.Apply(good, 5, 65, 600);
        filter.Apply(good, 5, 65, 600);
        var checking = filter.Apply(Absent, 5, 65, 600);
        Assert.Equal(("COMPROBANDO PRESENCIA", "PRESENCE_TRANSITION"), (checking.State, checking.PrimaryIssue));
        // The absent frame is not added to the window; the two earlier good frames plus this one
        // make three, enough to vote.
        Assert.NotSame(good, filter.Apply(good, 5, 65, 600)); // history kept: third frame is voted

        filter.Apply(Absent, 5, 65, 600);
        // Apply takes no timestamp, so real time is needed to pass the 600 ms grace.
        Thread.Sleep(750);
        Assert.Same(Absent, filter.Apply(Absent, 5, 65, 600));
        // History was dropped, so this good frame is first in a new window and is returned as is.
        Assert.Same(good, filter.Apply(good, 5, 65, 600));
    }
}
