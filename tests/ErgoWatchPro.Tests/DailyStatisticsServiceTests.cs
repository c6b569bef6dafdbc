/*
 * Drives DailyStatisticsService with synthetic frames and reads back the day totals, the issue
 * traces, the saved day files and the exports. Sample fills every snapshot with fixed neutral
 * values, so each test varies only posture, activity, blinks, correction opportunities, the break
 * flag and a completed movement. Elapsed time follows the Act timestamps. Counters are passed as
 * running session totals, and the expected figures show that only their growth between frames is
 * counted.
 */
using System.Text.Json;
using ErgoWatchPro.Activity;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;
using ErgoWatchPro.Statistics;
using static ErgoWatchPro.Tests.TestData;

namespace ErgoWatchPro.Tests;

[Collection("AppData")]
public sealed class DailyStatisticsServiceTests : AppDataFolder
{
    private static readonly AppSettings Settings = new();
    /// <summary>
    /// Sample changes only BlinksSession on this snapshot, so blinks are the one visual value the
    /// tests control.
    /// </summary>
    private static readonly VisualHealthSnapshot Visual = new(0, 0, "OPEN", 0, false, TimeSpan.Zero, TimeSpan.Zero,
        false, "OK", false, 120, 30, "LOW", "TIME", false, 58);
    /// <summary>
    /// Every flag is off here, and Sample turns BreakRegistered on only when asked to.
    /// </summary>
    private static readonly BreakStatus NoBreak = new(TimeSpan.Zero, TimeSpan.Zero, 0, 0, 0, false, false, false, false);

    private DailyStatisticsService NewService()
    {
        var service = new DailyStatisticsService();
        Inside(service.HistoryDirectory);
        return service;
    }

    /// <summary>
    /// Blinks, keystrokes and opportunities are passed as session totals, so each call states the
    /// running count, not the step.
    /// </summary>
    private static void Sample(DailyStatisticsService service, PostureAnalysis posture, ActivitySnapshot activity,
        long blinks = 0, long opportunities = 0, bool breakRegistered = false, string? movement = null) =>
        service.Update(posture, activity, Visual with { BlinksSession = blinks }, RespiratoryProtectionSnapshot.Disabled,
            GlassesReminderSnapshot.Disabled, NoBreak with { BreakRegistered = breakRegistered },
            new PostureDriftSnapshot(false, 0, TimeSpan.Zero, false), new CorrectionLearningSnapshot(opportunities, 0, 0, "NONE"),
            new MarkedFlexionSnapshot(false, false, TimeSpan.Zero, 0),
            movement is null ? PosturalMovementSnapshot.Empty : PosturalMovementSnapshot.Empty with { EventCompleted = true, LastMovementType = movement },
            Settings);

    /// <summary>
    /// Day files are named yyyy-MM-dd.json in the history folder. The tests read or plant files at
    /// these paths directly.
    /// </summary>
    private string DayFile(DailyStatisticsService service, DateTime day) =>
        Path.Combine(service.HistoryDirectory, $"{day:yyyy-MM-dd}.json");

    [Fact]
    public void Update_AccumulatesTimeCountersAndVerifiedAbsence()
    {
        var stats = NewService();
        Sample(stats, Pose(), Act(0, keys: 1000), blinks: 5); // baseline only
        Sample(stats, Pose(), Act(2, keys: 1040), blinks: 7, opportunities: 3, movement: "TURN");
        Sample(stats, Pose("REVISAR POSTURA", "HEAD_DOWN", 40, pitch: 20), Act(4, keys: 1050), blinks: 7, opportunities: 3);
        Sample(stats, Pose(), Act(60, keys: 1100), blinks: 7, opportunities: 3); // a 56 s gap adds no time
        Sample(stats, Absent, Act(62, idleSeconds: 30, keys: 1100), 7, 3, breakRegistered: true);
        Sample(stats, Absent, Act(64, idleSeconds: 32, keys: 1100), 7, 3);
        Sample(stats, Absent, Act(66, idleSeconds: 1, keys: 1100), 7, 3); // typing off camera: not absent

        var d = stats.GetToday();
        // Each interval is booked under the frame that ends it. That gives 0-2 correct and 2-4
        // head-down; the 4-60 gap adds nothing, and the three absent steps give 6 s with no
        // presence. Only the steps ending at 62 and 64, with 30 s and 32 s of idle input, make up
        // the 4 s of verified absence.
        Assert.Equal((10d, 2d, 2d, 2d, 6d), (d.MonitoringSeconds, d.CorrectPostureSeconds, d.BadPostureSeconds, d.HeadIssueSeconds, d.NoPresenceSeconds));
        Assert.Equal((4d, 2d, 1), (d.VerifiedAbsenceSeconds, d.LongestAbsenceSeconds, d.AbsenceEvents));
        // The totals grow from the first frame: keys 1100 - 1000 = 100, blinks 7 - 5 = 2,
        // opportunities 3 - 0 = 3.
        Assert.Equal((100L, 2L, 3L, 1, 1), (d.Keystrokes, d.BlinksDetected, d.CorrectionOpportunities, d.BreaksDetected, d.HeadTurnMovements));
        Assert.Equal(73, d.AveragePostureScore); // faceless frames left out: (90 + 40 + 90) / 3
        // The trace is looked up as head_down although the frames report HEAD_DOWN, and 20 matches
        // the pitch given to that frame.
        Assert.Equal(20, d.PostureIssueTrace["head_down"].MaximumMagnitude);
    }

    [Fact]
    public void Update_TraceEpisodeBridgesShortDetectionGap()
    {
        var stats = NewService();
        var down = Pose("REVISAR POSTURA", "HEAD_DOWN", 40);
        Sample(stats, down, Act(0));
        Sample(stats, down, Act(1));
        Sample(stats, Pose("LIMITADA", "FACE_NOT_MEASURABLE"), Act(2));
        Sample(stats, down, Act(3));
        Sample(stats, Pose(), Act(4));
        Sample(stats, down, Act(5));
        var trace = stats.GetToday().PostureIssueTrace["HEAD_DOWN"];
        // The not-measurable frame at 2 bridges the frames at 1 and 3 into one episode of 2 s,
        // without counting its own second. The good frame at 4 ends that episode, and the frame at
        // 5 opens a second of 1 s, which gives 2 episodes and 3 s in all.
        Assert.Equal((2, 3d, 2d), (trace.Episodes, trace.TotalSeconds, trace.LongestEpisodeSeconds));
    }

    [Fact]
    public void Update_NewDaySavesOldDayAndOnlySetsBaseline()
    {
        var stats = NewService();
        Sample(stats, Pose(), Act(0));
        Sample(stats, Pose(), Act(2), opportunities: 4);
        Sample(stats, Pose(), Act(3), opportunities: 4); // not yet saved: saves are 30 s apart
        Sample(stats, Pose(), Act(86400 + 1, keys: 500), opportunities: 4);

        // The old day is read straight from disk: 3 s from the frames at 0, 2 and 3, with the
        // frame after midnight adding nothing to it.
        var saved = JsonSerializer.Deserialize<DailyStatistics>(File.ReadAllText(DayFile(stats, DateTime.Today)))!;
        Assert.Equal(3, saved.MonitoringSeconds);
        var today = stats.GetToday();
        // The new day's date is tomorrow and it starts at zero, so the 500 keys reported after
        // midnight become its baseline.
        Assert.Equal((DateTime.Today.AddDays(1), 0d, 0L), (today.Date, today.MonitoringSeconds, today.Keystrokes));
        // The session's learning counters run on past midnight: only their growth belongs to the new day.
        Sample(stats, Pose(), Act(86400 + 3, keys: 510), opportunities: 4);
        // Keys grow 510 - 500 = 10, while opportunities stay at 4 and so add 0.
        Assert.Equal((10L, 0L), (stats.GetToday().Keystrokes, stats.GetToday().CorrectionOpportunities));
    }

    [Fact]
    public void Export_WritesCsvRowAndJson()
    {
        var stats = NewService();
        Sample(stats, Pose(), Act(0));
        Sample(stats, Pose(), Act(2.5, keys: 12, meters: 1.5));
        var csvPath = Path.Combine(Root, "today.csv");
        var jsonPath = Path.Combine(Root, "today.json");
        stats.ExportTodayCsv(csvPath);
        stats.ExportTodayJson(jsonPath);

        var lines = File.ReadAllLines(csvPath);
        Assert.Equal(2, lines.Length);
        // Header and data row are zipped into a map so fields can be looked up by column name. The
        // next assertion makes sure both rows have the same number of columns.
        var row = lines[0].Split(',').Zip(lines[1].Split(',')).ToDictionary(x => x.First, x => x.Second);
        Assert.Equal(lines[0].Split(',').Length, lines[1].Split(',').Length);
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), row["date"]);
        // The expected strings fix the formats: 2.5 seconds as given, keys as an integer, and
        // mouse meters with three decimals (1.500).
        Assert.Equal(("2.5", "12", "1.500", "2.5"), (row["monitoring_seconds"], row["keystrokes"], row["mouse_meters"], row["full_detection_seconds"]));

        var json = JsonSerializer.Deserialize<DailyStatistics>(File.ReadAllText(jsonPath))!;
        Assert.Equal((2.5, 12L), (json.MonitoringSeconds, json.Keystrokes));
    }

    [Fact]
    public void History_ReadBackByRecentAndMonthDays_ThenCleared()
    {
        var stats = NewService();
        Sample(stats, Pose(), Act(0));
        Sample(stats, Pose(), Act(2));
        // Today's 2 s are flushed to disk before another service reads the folder.
        stats.Flush(true);
        var yesterday = DateTime.Today.AddDays(-1);
        File.WriteAllText(DayFile(stats, yesterday), JsonSerializer.Serialize(new DailyStatistics
        {
            Date = yesterday, MonitoringSeconds = 100, PostureStateSeconds = new() { ["CORRECTA"] = 50 }
        }));
        // The broken file two days back must be skipped, since the recent list below holds only
        // today and yesterday.
        File.WriteAllText(DayFile(stats, DateTime.Today.AddDays(-2)), "{ broken");

        var reopened = NewService();
        var recent = reopened.GetRecentDays(7);
        // Recent days come back newest first.
        Assert.Equal(new[] { DateTime.Today, yesterday }, recent.Select(d => d.Date));
        Assert.Equal(2, recent[0].MonitoringSeconds);
        // 50 of 100 monitored seconds in that state gives 50 percent.
        Assert.Equal(50, recent[1].StatePercent("correcta")); // keys read back case-insensitively
        Assert.Contains(reopened.GetMonthDays(yesterday.Year, yesterday.Month), d => d.Date == yesterday && d.MonitoringSeconds == 100);

        reopened.ClearAllHistory();
        Assert.Empty(Directory.GetFiles(reopened.HistoryDirectory, "*.json"));
        Assert.Equal(0, reopened.GetToday().MonitoringSeconds);
        // After clearing, no day files remain and today is back at zero, yet a fresh service still
        // lists exactly one recent day.
        Assert.Single(NewService().GetRecentDays(7));
        // As in clearing local data: the baseline is reset while a frame still brings the learning totals.
        reopened.ResetSessionBaseline(Act(3), 0, Act(3).Timestamp);
        Sample(reopened, Pose(), Act(4), opportunities: 4);
        // The expected 0 shows that the 4 opportunities in the frame after the reset are taken as
        // its new baseline, not as growth.
        Assert.Equal(0, reopened.GetToday().CorrectionOpportunities);
    }
}
