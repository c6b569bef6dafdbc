/*
 * Accumulates one day of ergonomic statistics from periodic monitoring samples and keeps each day
 * as an indented JSON file named yyyy-MM-dd.json under the history directory. Update is the main
 * entry point. On each sample it turns the time since the previous sample into seconds and adds
 * them to posture, presence, lighting, issue and trace totals. Cumulative counters such as
 * keystrokes, blinks and correction counts are turned into per-sample increases against remembered
 * baselines. All mutable state is guarded by one lock. Readers and exporters get deep copies of
 * the current day, and a date change saves the old day and loads or starts the new one.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using ErgoWatchPro.Activity;
using ErgoWatchPro.Ergonomics;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Statistics;

public sealed class DailyStatisticsService
{
    /// <summary>
    /// Guards every field below, plus the current day's object and its dictionaries; methods ending
    /// in Unsafe expect the caller to already hold it.
    /// </summary>
    private readonly object _sync = new();
    private readonly JsonSerializerOptions _json = new(){WriteIndented=true};
    /// <summary>
    /// The live record for the day being accumulated; only ever handed out through Clone.
    /// </summary>
    private DailyStatistics _today;
    /// <summary>
    /// Left at default to mean "no baseline yet"; the next Update then only records baselines and
    /// adds nothing.
    /// </summary>
    private DateTime _lastSampleTime;
    /// <summary>
    /// Previous activity snapshot, used to turn its cumulative input counters into per-sample
    /// increases.
    /// </summary>
    private ActivitySnapshot? _lastActivity;
    private long _lastBlinkCount;
    private long _lastCorrectionOpportunities;
    private long _lastEffectiveCorrections;
    /// <summary>
    /// Timestamp of the first sample in the current verified absence, or null when none is running.
    /// </summary>
    private DateTime? _verifiedAbsenceSince;
    private bool _absenceEventCounted;
    /// <summary>
    /// Seconds in the current episode of _activeTraceIssue, and how much limited-detection time has
    /// passed since that issue was last seen.
    /// </summary>
    private double _activeTraceIssueSeconds;
    private double _activeTraceIssueGapSeconds;
    /// <summary>
    /// Sample time of the last periodic save; MinValue makes the first eligible sample save at
    /// once.
    /// </summary>
    private DateTime _lastSave = DateTime.MinValue;
    private string _activeTraceIssue = string.Empty;
    /// <summary>
    /// Per-user folder under local application data that holds one JSON file per day.
    /// </summary>
    public string HistoryDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ErgoWatchPro","History");
    /// <summary>
    /// Creates the history folder and resumes today's totals from its file when one exists, so a
    /// restart on the same day keeps counting from the saved values.
    /// </summary>
    public DailyStatisticsService()
    {
        Directory.CreateDirectory(HistoryDirectory);
        _today = Load(DateTime.Today) ?? new DailyStatistics { Date=DateTime.Today };
    }

    /// <summary>
    /// Starts a new sampling baseline without adding anything to the totals, for example when
    /// monitoring resumes. It also ends any running absence and trace episode, so the next sample
    /// begins fresh ones.
    /// </summary>
    public void ResetSessionBaseline(ActivitySnapshot activity,long blinks,DateTime now,bool saveHistory=true)
    {
        lock(_sync)
        {
            // Switches days first, so the baselines below belong to the record they will be
            // compared against.
            EnsureToday(now.Date,saveHistory);
            _lastActivity=activity;
            _lastBlinkCount=blinks;
            // The learning counters are not handed in and may still hold the session's totals, so
            // the next sample adds none of them and only becomes their baseline.
            _lastCorrectionOpportunities=long.MaxValue;
            // A nonnegative count minus long.MaxValue is at most zero, so Math.Max(0, …) in Update
            // adds nothing for this one sample.
            _lastEffectiveCorrections=long.MaxValue;
            _lastSampleTime=now;
            _verifiedAbsenceSince=null;
            _absenceEventCounted=false;
            _activeTraceIssue=string.Empty;_activeTraceIssueSeconds=0;_activeTraceIssueGapSeconds=0;
        }
    }

    /// <summary>
    /// Folds one sample into today's totals. The time since the previous sample is added to each
    /// bucket that matches this sample's states. Cumulative counters contribute only their
    /// increase. History is saved at most every 30 seconds of sample time.
    /// </summary>
    public void Update(
        PostureAnalysis posture,
        ActivitySnapshot activity,
        VisualHealthSnapshot visual,
        RespiratoryProtectionSnapshot respiratory,
        GlassesReminderSnapshot glasses,
        BreakStatus breakStatus,
        PostureDriftSnapshot drift,
        CorrectionLearningSnapshot learning,
        MarkedFlexionSnapshot flexion,
        PosturalMovementSnapshot movement,
        AppSettings settings)
    {
        lock(_sync)
        {
            // A sample on a new date saves and replaces the day record and clears _lastSampleTime,
            // so the branch below rebaselines.
            EnsureToday(activity.Timestamp.Date,settings.SaveHistory);
            if(_lastSampleTime==default)
            {
                // The first sample after startup, a reset or a day change only sets baselines; the
                // learning baselines are then set to the real counts, replacing the long.MaxValue
                // markers.
                ResetSessionBaseline(activity,visual.BlinksSession,activity.Timestamp);
                _lastCorrectionOpportunities=learning.Opportunities;_lastEffectiveCorrections=learning.EffectiveCorrections;
                return;
            }

            var delta=activity.Timestamp-_lastSampleTime;
            // Gaps longer than 10 seconds or a clock running backwards add no time; for example
            // samples at 12:00:00 and 12:00:15 give 15 s, which counts as 0. Such a gap also ends
            // the current trace episode.
            if(delta<TimeSpan.Zero || delta>TimeSpan.FromSeconds(10))
            {
                delta=TimeSpan.Zero;
                _activeTraceIssue=string.Empty;
                _activeTraceIssueSeconds=0;
                _activeTraceIssueGapSeconds=0;
            }

            var seconds=delta.TotalSeconds;

            _today.MonitoringSeconds += seconds;
            // Runs before the buckets below, using the same seconds, so trace totals and bucket
            // totals cover the same time.
            UpdateTraceMetrics(posture,visual,respiratory,glasses,settings,seconds);

            // An absence is verified only when no one is detected and input has been idle long
            // enough. For example, with a 60 s minimum and 45 s idle, no absence time is counted,
            // though NoPresenceSeconds below still grows.
            if(posture.State=="SIN PRESENCIA" && activity.IdleTime>=TimeSpan.FromSeconds(settings.AbsenceMinimumSeconds))
            {
                _verifiedAbsenceSince??=activity.Timestamp;
                _today.VerifiedAbsenceSeconds += seconds;
                // Measured as wall-clock time since the absence began, so unlike
                // VerifiedAbsenceSeconds it also spans samples whose delta was set to zero.
                var duration=activity.Timestamp-_verifiedAbsenceSince.Value;
                _today.LongestAbsenceSeconds=Math.Max(_today.LongestAbsenceSeconds,duration.TotalSeconds);
                // Counts an absence once, when it starts; the flag is cleared only when a sample
                // is not a verified absence.
                if(!_absenceEventCounted)
                {
                    _today.AbsenceEvents++;
                    _absenceEventCounted=true;
                }
            }
            else
            {
                _verifiedAbsenceSince=null;
                _absenceEventCounted=false;
            }

            if(flexion.Active)_today.MarkedFlexionSeconds += seconds;
            // Event flags are counted once for each sample that carries them, so the producing
            // snapshots decide how often an event is reported.
            if(flexion.EventStarted)_today.MarkedFlexionEvents++;
            if(movement.EventCompleted)
            {
                _today.PosturalMovementEvents++;
                if(movement.LastMovementType=="TURN")_today.HeadTurnMovements++;
                if(movement.LastMovementType=="TILT")_today.LateralTiltMovements++;
            }

            // Each sample's time goes to exactly one presence or posture bucket; any state not
            // named here falls into BadPostureSeconds.
            if(posture.State=="SIN PRESENCIA")_today.NoPresenceSeconds += seconds;
            else if(posture.State=="COMPROBANDO PRESENCIA" || posture.State=="LIMITADA" || posture.State=="SIN CALIBRAR")_today.LimitedDetectionSeconds += seconds;
            else if(posture.State=="CORRECTA")_today.CorrectPostureSeconds += seconds;
            else if(posture.State=="MEJORABLE")_today.ImprovePostureSeconds += seconds;
            else _today.BadPostureSeconds += seconds;

            if(visual.LightingState=="LOW")_today.LowLightSeconds += seconds;
            if(visual.LightingState=="HIGH")_today.HighLightSeconds += seconds;
            if(visual.VisualLoadScore>=70)_today.HighVisualLoadSeconds += seconds;
            if(posture.FaceDetected)
            {
                // The sums and sample counts are kept per sample, not per second, so averages
                // built from them weight each sample equally whatever its duration.
                _today.VisualLoadScoreSum += visual.VisualLoadScore;
                _today.VisualLoadSamples++;
            }
            // Only reliable, calibrated samples with a face feed the posture score; issue time is
            // charged only when the posture is not correct, to the body-region bucket of its
            // primary issue.
            if(posture.FaceDetected && posture.State!="LIMITADA" && posture.State!="SIN CALIBRAR")
            {
                _today.PostureScoreSum += posture.Score;
                _today.PostureSamples++;
                if(posture.State!="CORRECTA")
                {
                    if(posture.PrimaryIssue is"HEAD_TILT"or"HEAD_DOWN"or"HEAD_LEFT" or "HEAD_TILT_LEFT" or "HEAD_TILT_RIGHT" or "HEAD_UP" or "HEAD_RIGHT")_today.HeadIssueSeconds += seconds;
                    else if(posture.PrimaryIssue is"NECK_LEFT" or "NECK_RIGHT")_today.NeckIssueSeconds += seconds;
                    else if(posture.PrimaryIssue is"SHOULDERS" or "SHOULDERS_LEFT_HIGH" or "SHOULDERS_RIGHT_HIGH")_today.ShoulderIssueSeconds += seconds;
                    else if(posture.PrimaryIssue is"TOO_CLOSE"or"TOO_FAR")_today.DistanceIssueSeconds += seconds;
                }
            }
            if(glasses.ReminderDue)_today.GlassesReminderEvents++;
            if(drift.AlertDue)_today.PostureDriftEvents++;
            // Increases against the previous sample; a counter that drops adds nothing and simply
            // becomes the new baseline.
            _today.CorrectionOpportunities += Math.Max(0,learning.Opportunities-_lastCorrectionOpportunities);
            _today.EffectiveCorrections += Math.Max(0,learning.EffectiveCorrections-_lastEffectiveCorrections);
            _lastCorrectionOpportunities=learning.Opportunities;
            _lastEffectiveCorrections=learning.EffectiveCorrections;
            // Keeps the highest continuous-work time reported on any sample of the day; it is not
            // a sum.
            _today.MaxContinuousWorkSeconds=Math.Max(_today.MaxContinuousWorkSeconds,breakStatus.ContinuousWork.TotalSeconds);
            if(breakStatus.BreakRegistered)_today.BreaksDetected++;

            if(_lastActivity is not null)
            {
                // A drop in a counter, such as keystrokes going from 500 to 20, adds 0 here; a
                // later 25 then adds 5.
                _today.Keystrokes += Math.Max(0,activity.Keystrokes-_lastActivity.Keystrokes);
                _today.MouseClicks += Math.Max(0,activity.MouseClicks-_lastActivity.MouseClicks);
                _today.ScrollSteps += Math.Max(0,activity.ScrollSteps-_lastActivity.ScrollSteps);
                _today.MouseMeters += Math.Max(0,activity.MouseMeters-_lastActivity.MouseMeters);
            }
            // The blink baseline is the session count, so a session reset that lowers it is
            // absorbed the same way.
            _today.BlinksDetected += Math.Max(0,visual.BlinksSession-_lastBlinkCount);

            _lastSampleTime=activity.Timestamp;
            _lastActivity=activity;
            _lastBlinkCount=visual.BlinksSession;

            // Throttles disk writes to one per 30 seconds of sample time; Flush and day changes
            // write the rest.
            if(settings.SaveHistory && activity.Timestamp-_lastSave>=TimeSpan.FromSeconds(30))
            {
                SaveUnsafe(_today);
                _lastSave=activity.Timestamp;
            }
        }
    }

    /// <summary>
    /// Adds the sample's seconds to the per-state maps and tracks posture issue episodes. A short
    /// stretch of limited detection, up to 2.5 s in total, does not end an episode. For example,
    /// HEAD_DOWN for 3 s, then 1 s and 1 s of LIMITADA, then HEAD_DOWN again stays one episode with
    /// 3 s carried over. A third limited second would push the gap to 3 s and end the episode.
    /// </summary>
    private void UpdateTraceMetrics(PostureAnalysis posture,VisualHealthSnapshot visual,RespiratoryProtectionSnapshot respiratory,GlassesReminderSnapshot glasses,AppSettings settings,double seconds)
    {
        // Zero-length samples, including gaps that Update set to zero, leave trace state
        // untouched.
        if(seconds<=0)return;
        AddDuration(_today.PostureStateSeconds,posture.State,seconds);
        AddDuration(_today.EyeStateSeconds,visual.EyeState,seconds);
        // Face-cover and glasses states are only traced while their modes are enabled, so those
        // maps hold time for enabled periods only.
        if(respiratory.ModeEnabled)AddDuration(_today.FaceCoverStateSeconds,respiratory.State,seconds);
        if(glasses.ModeEnabled)AddDuration(_today.GlassesStateSeconds,glasses.State,seconds);

        AddDuration(_today.DetectionTraceSeconds,DetectionTraceKey(posture,settings),seconds);

        // An issue is traced only for calibrated, non-limited samples with a face and a real
        // issue; anything else yields an empty key.
        var issue=posture.FaceDetected && posture.State is not"LIMITADA" and not"SIN CALIBRAR" && posture.PrimaryIssue is not"NONE" and not"LOW_CONFIDENCE"
            ? posture.PrimaryIssue
            : string.Empty;

        if(string.IsNullOrEmpty(issue))
        {
            if((posture.State=="LIMITADA" || posture.State=="COMPROBANDO PRESENCIA") && !string.IsNullOrEmpty(_activeTraceIssue) && _activeTraceIssueGapSeconds+seconds<=2.5)
            {
                // Gap time is not added to the issue's total or to its episode length.
                _activeTraceIssueGapSeconds += seconds;
                return;
            }
            _activeTraceIssue=string.Empty;
            _activeTraceIssueSeconds=0;
            _activeTraceIssueGapSeconds=0;
            return;
        }

        if(!_today.PostureIssueTrace.TryGetValue(issue,out var metric))
        {
            metric=new PostureTraceMetric();
            _today.PostureIssueTrace[issue]=metric;
        }
        // A different issue, or one returning after the episode was cleared, starts a new episode
        // and counts it once.
        if(!string.Equals(_activeTraceIssue,issue,StringComparison.OrdinalIgnoreCase))
        {
            _activeTraceIssue=issue;
            _activeTraceIssueSeconds=0;
            metric.Episodes++;
        }
        _activeTraceIssueGapSeconds=0;
        _activeTraceIssueSeconds += seconds;
        metric.TotalSeconds += seconds;
        metric.LongestEpisodeSeconds=Math.Max(metric.LongestEpisodeSeconds,_activeTraceIssueSeconds);
        // Dividing this by TotalSeconds gives the time-weighted mean confidence for the issue.
        metric.ConfidenceWeightedSeconds += posture.Confidence*seconds;
        var magnitude=IssueMagnitude(posture,issue);
        // Issues without a measured magnitude, or with zero magnitude, add nothing, and
        // MagnitudeSampleSeconds keeps the matching denominator for a mean.
        if(magnitude>0)
        {
            metric.MagnitudeWeightedSeconds += magnitude*seconds;
            metric.MagnitudeSampleSeconds += seconds;
            metric.MaximumMagnitude=Math.Max(metric.MaximumMagnitude,magnitude);
        }
    }

    /// <summary>
    /// Names how complete detection was for a sample. No person gives a presence key. A person
    /// without a face is keyed by the kind of evidence, and unknown evidence gives PARTIAL_FACE.
    /// With a face, the key lists the parts that were expected but missing. For example, if eyes,
    /// upper body and shoulder line are all missing with both advanced options on, the key is
    /// PARTIAL_EYES_BODY_SHOULDERS.
    /// </summary>
    private static string DetectionTraceKey(PostureAnalysis posture,AppSettings settings)
    {
        if(!posture.PersonDetected)return posture.State=="COMPROBANDO PRESENCIA" ? "CHECKING_PRESENCE" : "NO_PRESENCE";
        if(!posture.FaceDetected)return posture.PresenceEvidence switch
        {
            "BODY"=>"PRESENT_BODY",
            "EYES"=>"PRESENT_EYES",
            "ACTIVITY"=>"PRESENT_ACTIVITY",
            "CONTINUITY"=>"PRESENT_CONTINUITY",
            _=>"PARTIAL_FACE",
        };
        var missing=new List<string>();
        if(!posture.EyesDetected)missing.Add("EYES");
        // Body and shoulder parts are only expected when their analysis is enabled, so turning the
        // options off can change a PARTIAL key to FULL.
        if(settings.EnableAdvancedPosture && !posture.UpperBodyDetected)missing.Add("BODY");
        if(settings.EnableAdvancedPosture && settings.EnableShoulderAnalysis && !posture.ShoulderLineDetected)missing.Add("SHOULDERS");
        return missing.Count==0 ? "FULL" : "PARTIAL_"+string.Join('_',missing);
    }

    /// <summary>
    /// Gives the absolute deviation that matches an issue, in that measurement's own unit; distance
    /// issues use how far the face scale is from 100%, so 130% or 70% both give 30.
    /// </summary>
    private static double IssueMagnitude(PostureAnalysis p,string issue)=>issue switch
    {
        "HEAD_TILT" or "HEAD_TILT_LEFT" or "HEAD_TILT_RIGHT"=>Math.Abs(p.HeadRollDegrees),
        "HEAD_DOWN" or "HEAD_UP"=>Math.Abs(p.HeadPitchPercent),
        "HEAD_LEFT" or "HEAD_RIGHT"=>Math.Abs(p.HeadYawPercent),
        "TOO_CLOSE" or "TOO_FAR"=>Math.Abs(p.FaceScalePercent-100),
        "SHOULDERS" or "SHOULDERS_LEFT_HIGH" or "SHOULDERS_RIGHT_HIGH"=>Math.Abs(p.ShoulderAngleDegrees),
        "NECK_LEFT" or "NECK_RIGHT"=>Math.Abs(p.NeckOffsetPercent),
        _=>0,
    };

    private static void AddDuration(Dictionary<string,double> map,string key,double seconds)
    {
        // Blank keys and nonpositive durations are ignored, so the maps never gain empty keys or
        // zero entries from here.
        if(string.IsNullOrWhiteSpace(key) || seconds<=0)return;
        map[key]=map.TryGetValue(key,out var current) ? current+seconds : seconds;
    }

    /// <summary>
    /// Returns a deep copy so callers can read it without the lock and cannot change the live
    /// totals.
    /// </summary>
    public DailyStatistics GetToday(){lock(_sync)return Clone(_today);}

    /// <summary>
    /// Walks back from today's date, serving the current day from memory and earlier days from
    /// disk. Days without a readable file are left out, so fewer entries than requested may come
    /// back. A count of zero or less is treated as 1, and the result is ordered newest first.
    /// </summary>
    public IReadOnlyList<DailyStatistics> GetRecentDays(int days)
    {
        var result=new List<DailyStatistics>();
        lock(_sync)
        {
            for(var i=0;i<Math.Max(1,days);i++)
            {
                var day=DateTime.Today.AddDays(-i);
                if(day.Date==_today.Date.Date)result.Add(Clone(_today));
                else
                {
                    var loaded=Load(day);
                    if(loaded is not null)result.Add(loaded);
                }
            }
        }
        return result.OrderByDescending(x=>x.Date).ToList();
    }

    /// <summary>
    /// Returns the month's days in ascending date order, leaving out days with no readable file; an
    /// invalid year or month makes DateTime throw.
    /// </summary>
    public IReadOnlyList<DailyStatistics> GetMonthDays(int year,int month)
    {
        var result=new List<DailyStatistics>();
        lock(_sync)
        {
            var count=DateTime.DaysInMonth(year,month);
            for(var d=1;d<=count;d++)
            {
                var day=new DateTime(year,month,d);
                if(day.Date==_today.Date.Date)result.Add(Clone(_today));
                else
                {
                    var loaded=Load(day);
                    if(loaded is not null)result.Add(loaded);
                }
            }
        }
        return result;
    }

    public void ExportTodayJson(string path)
    {
        DailyStatistics snapshot;
        // The copy is taken under the lock and written after releasing it; write errors reach the
        // caller, unlike history saves.
        lock(_sync)snapshot=Clone(_today);
        File.WriteAllText(path,JsonSerializer.Serialize(snapshot,_json),Encoding.UTF8);
    }

    /// <summary>
    /// Writes a header and a single data row for the current day. Values use the invariant culture
    /// so decimals use a point and never clash with the comma separator. Header names and appended
    /// values must stay in the same order.
    /// </summary>
    public void ExportTodayCsv(string path)
    {
        DailyStatistics s;
        lock(_sync)s=Clone(_today);
        var c=CultureInfo.InvariantCulture;
        var sb=new StringBuilder();
        sb.AppendLine("date,monitoring_seconds,correct_posture_seconds,improve_posture_seconds,bad_posture_seconds,no_presence_seconds,limited_detection_seconds,average_posture_score,keystrokes,mouse_clicks,scroll_steps,mouse_meters,breaks_detected,blinks_detected,low_light_seconds,high_light_seconds,max_continuous_work_seconds,average_visual_load_score,high_visual_load_seconds,head_issue_seconds,neck_issue_seconds,shoulder_issue_seconds,distance_issue_seconds,posture_drift_events,correction_opportunities,effective_corrections,absence_events,verified_absence_seconds,longest_absence_seconds,marked_flexion_events,marked_flexion_seconds,postural_movement_events,head_turn_movements,lateral_tilt_movements,head_tilt_left_seconds,head_tilt_right_seconds,head_down_seconds,head_up_seconds,head_left_seconds,head_right_seconds,too_close_seconds,too_far_seconds,shoulders_left_high_seconds,shoulders_right_high_seconds,neck_left_seconds,neck_right_seconds,eyes_closed_estimate_seconds,eyes_closed_long_seconds,full_detection_seconds,partial_detection_seconds");
        sb.Append(s.Date.ToString("yyyy-MM-dd",c)).Append(',')
          .Append(s.MonitoringSeconds.ToString("0.0",c)).Append(',').Append(s.CorrectPostureSeconds.ToString("0.0",c)).Append(',').Append(s.ImprovePostureSeconds.ToString("0.0",c)).Append(',').Append(s.BadPostureSeconds.ToString("0.0",c)).Append(',').Append(s.NoPresenceSeconds.ToString("0.0",c)).Append(',').Append(s.LimitedDetectionSeconds.ToString("0.0",c)).Append(',').Append(s.AveragePostureScore.ToString(c)).Append(',')
          .Append(s.Keystrokes.ToString(c)).Append(',').Append(s.MouseClicks.ToString(c)).Append(',').Append(s.ScrollSteps.ToString(c)).Append(',').Append(s.MouseMeters.ToString("0.000",c)).Append(',').Append(s.BreaksDetected.ToString(c)).Append(',').Append(s.BlinksDetected.ToString(c)).Append(',')
          .Append(s.LowLightSeconds.ToString("0.0",c)).Append(',').Append(s.HighLightSeconds.ToString("0.0",c)).Append(',').Append(s.MaxContinuousWorkSeconds.ToString("0.0",c)).Append(',').Append(s.AverageVisualLoadScore.ToString(c)).Append(',').Append(s.HighVisualLoadSeconds.ToString("0.0",c)).Append(',').Append(s.HeadIssueSeconds.ToString("0.0",c)).Append(',').Append(s.NeckIssueSeconds.ToString("0.0",c)).Append(',').Append(s.ShoulderIssueSeconds.ToString("0.0",c)).Append(',').Append(s.DistanceIssueSeconds.ToString("0.0",c)).Append(',').Append(s.PostureDriftEvents.ToString(c)).Append(',').Append(s.CorrectionOpportunities.ToString(c)).Append(',').Append(s.EffectiveCorrections.ToString(c)).Append(',').Append(s.AbsenceEvents.ToString(c)).Append(',')
          .Append(s.VerifiedAbsenceSeconds.ToString("0.0",c)).Append(',').Append(s.LongestAbsenceSeconds.ToString("0.0",c)).Append(',').Append(s.MarkedFlexionEvents.ToString(c)).Append(',').Append(s.MarkedFlexionSeconds.ToString("0.0",c)).Append(',').Append(s.PosturalMovementEvents.ToString(c)).Append(',').Append(s.HeadTurnMovements.ToString(c)).Append(',').Append(s.LateralTiltMovements.ToString(c)).Append(',')
          .Append(TraceSeconds(s,"HEAD_TILT_LEFT").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"HEAD_TILT_RIGHT").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"HEAD_DOWN").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"HEAD_UP").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"HEAD_LEFT").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"HEAD_RIGHT").ToString("0.0",c)).Append(',')
          .Append(TraceSeconds(s,"TOO_CLOSE").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"TOO_FAR").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"SHOULDERS_LEFT_HIGH").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"SHOULDERS_RIGHT_HIGH").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"NECK_LEFT").ToString("0.0",c)).Append(',').Append(TraceSeconds(s,"NECK_RIGHT").ToString("0.0",c)).Append(',')
          .Append(MapSeconds(s.EyeStateSeconds,"CLOSED_ESTIMATE").ToString("0.0",c)).Append(',').Append(MapSeconds(s.EyeStateSeconds,"CLOSED_LONG").ToString("0.0",c)).Append(',').Append(MapSeconds(s.DetectionTraceSeconds,"FULL").ToString("0.0",c)).Append(',').Append(s.DetectionTraceSeconds.Where(x=>x.Key.StartsWith("PARTIAL_",StringComparison.OrdinalIgnoreCase)).Sum(x=>x.Value).ToString("0.0",c));
        File.WriteAllText(path,sb.ToString(),Encoding.UTF8);
    }

    /// <summary>
    /// Missing keys read as zero so every CSV column always has a value.
    /// </summary>
    private static double TraceSeconds(DailyStatistics s,string key)=>s.PostureIssueTrace.TryGetValue(key,out var m)?m.TotalSeconds:0;
    private static double MapSeconds(Dictionary<string,double> map,string key)=>map.TryGetValue(key,out var value)?value:0;

    /// <summary>
    /// Deletes the saved day files, skipping any that cannot be deleted, and resets all in-memory
    /// state. The reset runs in finally, so it happens even when listing the folder throws; that
    /// exception still reaches the caller afterwards.
    /// </summary>
    public void ClearAllHistory()
    {
        lock(_sync)
        {
            try
            {
                if(Directory.Exists(HistoryDirectory))
                {
                    foreach(var file in Directory.EnumerateFiles(HistoryDirectory,"*.json",SearchOption.TopDirectoryOnly))
                    {
                        try{File.Delete(file);}
                        catch{}
                    }
                }
            }
            finally
            {
                _today=new DailyStatistics{Date=DateTime.Today};
                // With no baseline, the next Update only rebaselines, so the zeroed counter
                // baselines never produce a jump.
                _lastSampleTime=default;
                _lastActivity=null;
                _lastBlinkCount=0;
                _lastCorrectionOpportunities=0;
                _lastEffectiveCorrections=0;
                _lastSave=DateTime.MinValue;
                _verifiedAbsenceSince=null;
                _absenceEventCounted=false;
                _activeTraceIssue=string.Empty;
                _activeTraceIssueSeconds=0;
                _activeTraceIssueGapSeconds=0;
            }
        }
    }

    /// <summary>
    /// Writes the current day straight away; does nothing when history saving is off.
    /// </summary>
    public void Flush(bool saveHistory)
    {
        if(!saveHistory)return;
        lock(_sync)SaveUnsafe(_today);
    }

    /// <summary>
    /// On a date change, saves the old day when allowed, then resumes the new day from its file or
    /// starts it empty. Baselines and episodes are cleared, and the next Update rebaselines instead
    /// of adding cross-day increases.
    /// </summary>
    private void EnsureToday(DateTime date,bool saveHistory=true)
    {
        if(_today.Date.Date==date.Date)return;
        if(saveHistory)SaveUnsafe(_today);
        _today=Load(date) ?? new DailyStatistics{Date=date.Date};
        _lastActivity=null; _lastBlinkCount=0; _lastCorrectionOpportunities=0; _lastEffectiveCorrections=0; _lastSampleTime=default;
        _verifiedAbsenceSince=null;_absenceEventCounted=false;
        _activeTraceIssue=string.Empty;_activeTraceIssueSeconds=0;_activeTraceIssueGapSeconds=0;
    }

    /// <summary>
    /// Any missing, unreadable or unparsable file gives null, so callers start an empty day; the
    /// next save then writes over the bad file.
    /// </summary>
    private DailyStatistics? Load(DateTime date)
    {
        try
        {
            var path=Path.Combine(HistoryDirectory,$"{date:yyyy-MM-dd}.json");
            if(!File.Exists(path))return null;
            var stats=JsonSerializer.Deserialize<DailyStatistics>(File.ReadAllText(path),_json);
            return stats is null ? null : NormalizeStats(stats);
        }
        catch{return null;}
    }

    /// <summary>
    /// Swaps null maps from older or partial JSON for empty ones and rebuilds every map with
    /// case-insensitive keys, matching the comparer used by Clone.
    /// </summary>
    private static DailyStatistics NormalizeStats(DailyStatistics stats)
    {
        stats.PostureStateSeconds=new Dictionary<string,double>(stats.PostureStateSeconds ?? new Dictionary<string,double>(),StringComparer.OrdinalIgnoreCase);
        stats.PostureIssueTrace=new Dictionary<string,PostureTraceMetric>(stats.PostureIssueTrace ?? new Dictionary<string,PostureTraceMetric>(),StringComparer.OrdinalIgnoreCase);
        stats.DetectionTraceSeconds=new Dictionary<string,double>(stats.DetectionTraceSeconds ?? new Dictionary<string,double>(),StringComparer.OrdinalIgnoreCase);
        stats.EyeStateSeconds=new Dictionary<string,double>(stats.EyeStateSeconds ?? new Dictionary<string,double>(),StringComparer.OrdinalIgnoreCase);
        stats.FaceCoverStateSeconds=new Dictionary<string,double>(stats.FaceCoverStateSeconds ?? new Dictionary<string,double>(),StringComparer.OrdinalIgnoreCase);
        stats.GlassesStateSeconds=new Dictionary<string,double>(stats.GlassesStateSeconds ?? new Dictionary<string,double>(),StringComparer.OrdinalIgnoreCase);
        return stats;
    }

    /// <summary>
    /// Does not lock and expects the caller to hold _sync. Write errors are swallowed, so a failed
    /// save only leaves the previous file in place.
    /// </summary>
    private void SaveUnsafe(DailyStatistics stats)
    {
        try
        {
            Directory.CreateDirectory(HistoryDirectory);
            File.WriteAllText(Path.Combine(HistoryDirectory,$"{stats.Date:yyyy-MM-dd}.json"),JsonSerializer.Serialize(stats,_json));
        }
        catch{}
    }

    /// <summary>
    /// Copies every scalar field one by one and deep-copies each map and trace metric. A field
    /// added to DailyStatistics must also be added here, or copies and exports will lose it.
    /// </summary>
    private static DailyStatistics Clone(DailyStatistics s)=>new()
    {
        Date=s.Date,MonitoringSeconds=s.MonitoringSeconds,CorrectPostureSeconds=s.CorrectPostureSeconds,ImprovePostureSeconds=s.ImprovePostureSeconds,BadPostureSeconds=s.BadPostureSeconds,
        NoPresenceSeconds=s.NoPresenceSeconds,LimitedDetectionSeconds=s.LimitedDetectionSeconds,LowLightSeconds=s.LowLightSeconds,HighLightSeconds=s.HighLightSeconds,Keystrokes=s.Keystrokes,MouseClicks=s.MouseClicks,ScrollSteps=s.ScrollSteps,MouseMeters=s.MouseMeters,BreaksDetected=s.BreaksDetected,
        BlinksDetected=s.BlinksDetected,MaxContinuousWorkSeconds=s.MaxContinuousWorkSeconds,PostureScoreSum=s.PostureScoreSum,PostureSamples=s.PostureSamples,HeadIssueSeconds=s.HeadIssueSeconds,NeckIssueSeconds=s.NeckIssueSeconds,ShoulderIssueSeconds=s.ShoulderIssueSeconds,DistanceIssueSeconds=s.DistanceIssueSeconds,HighVisualLoadSeconds=s.HighVisualLoadSeconds,VisualLoadScoreSum=s.VisualLoadScoreSum,VisualLoadSamples=s.VisualLoadSamples,PostureDriftEvents=s.PostureDriftEvents,CorrectionOpportunities=s.CorrectionOpportunities,EffectiveCorrections=s.EffectiveCorrections,AbsenceEvents=s.AbsenceEvents,VerifiedAbsenceSeconds=s.VerifiedAbsenceSeconds,LongestAbsenceSeconds=s.LongestAbsenceSeconds,MarkedFlexionEvents=s.MarkedFlexionEvents,MarkedFlexionSeconds=s.MarkedFlexionSeconds,PosturalMovementEvents=s.PosturalMovementEvents,HeadTurnMovements=s.HeadTurnMovements,LateralTiltMovements=s.LateralTiltMovements,GlassesReminderEvents=s.GlassesReminderEvents,PostureStateSeconds=new Dictionary<string,double>(s.PostureStateSeconds,StringComparer.OrdinalIgnoreCase),PostureIssueTrace=s.PostureIssueTrace.ToDictionary(x=>x.Key,x=>x.Value.Clone(),StringComparer.OrdinalIgnoreCase),DetectionTraceSeconds=new Dictionary<string,double>(s.DetectionTraceSeconds,StringComparer.OrdinalIgnoreCase),EyeStateSeconds=new Dictionary<string,double>(s.EyeStateSeconds,StringComparer.OrdinalIgnoreCase),FaceCoverStateSeconds=new Dictionary<string,double>(s.FaceCoverStateSeconds,StringComparer.OrdinalIgnoreCase),GlassesStateSeconds=new Dictionary<string,double>(s.GlassesStateSeconds,StringComparer.OrdinalIgnoreCase)
    };
}
