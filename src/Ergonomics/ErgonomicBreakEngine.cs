/*
 * Turns periodic posture and input-activity samples into break status for three things: a full
 * stand-up break, a wrist break and sustained bad-posture reminders. Reset sets both cycle starts
 * and the keystroke and mouse baselines. Update is then called once per sample, uses the
 * snapshot's Timestamp as its clock and measures every timer in the fields against it. A full
 * break completes only while camera absence and input idle both reach the minimum break, and it
 * also restarts the wrist cycle, while wrist cycles also restart from input idle alone. Posture
 * timers tolerate short measurement gaps and brief good-posture moments before they are cleared.
 */
using ErgoWatchPro.Models;
using ErgoWatchPro.Activity;
using System;
using System.Linq;

namespace ErgoWatchPro.Ergonomics
{
    /// <summary>
    /// Engine that manages ergonomic breaks by monitoring activity and posture.
    /// It detects user absence (stand-up) and resets wrist exercise breaks based on keystrokes, mouse travel, and continuous typing time.
    /// </summary>
    public sealed class ErgonomicBreakEngine
    {
        /// <summary>
        /// Start of the full-break interval. While a standing break stays complete it is moved to
        /// the current sample on every call, so the elapsed time reads zero during the break.
        /// </summary>
        private DateTime _cycleStart;
        private DateTime _wristCycleStart;
        /// <summary>
        /// Timestamp of the first sample in the current run of "SIN PRESENCIA" states, or null
        /// while the person is present.
        /// </summary>
        private DateTime? _absenceSince;
        private DateTime? _badPostureSince;
        /// <summary>
        /// Set on the first sample of a completed standing break and cleared when the break
        /// condition lapses, so fullBreakCompleted is reported once per break rather than on every
        /// sample.
        /// </summary>
        private bool _fullBreakActive;
        private bool _standAlertSent;
        private bool _wristAlertSent;
        /// <summary>
        /// Time of the last posture alert. Null means no alert yet for the current issue, which
        /// makes the next alert due after the minimum sustained time instead of after the repeat
        /// interval.
        /// </summary>
        private DateTime? _lastPostureAlertAt;
        /// <summary>
        /// Last sample that measured bad posture. A measurement loss keeps the bad-posture run
        /// alive only within 2.5 seconds of it.
        /// </summary>
        private DateTime? _lastBadPostureSeenAt;
        /// <summary>
        /// Start of the current measurement gap inside a bad-posture run, used to push the timers
        /// forward by the length of the gap.
        /// </summary>
        private DateTime? _measurementLossSince;
        /// <summary>
        /// Start of a run of measurable good posture. The bad-posture state clears only once this
        /// run lasts 1.25 seconds.
        /// </summary>
        private DateTime? _goodPostureSince;
        private string _badPostureIssue = string.Empty;
        /// <summary>
        /// Keystroke count at the last wrist break; the count reported since the break is the
        /// current total minus this value.
        /// </summary>
        private long _baselineKeys;
        private double _baselineMouseMeters;

        public void Reset(DateTime now, ActivitySnapshot snapshot)
        {
            _cycleStart = now;
            _wristCycleStart = now;
            _absenceSince = null;
            _badPostureSince = null;
            _fullBreakActive = false;
            _standAlertSent = false;
            _wristAlertSent = false;
            _badPostureIssue = string.Empty;
            _lastPostureAlertAt = null;
            _lastBadPostureSeenAt = null;
            _measurementLossSince = null;
            _goodPostureSince = null;
            // The baselines come from the snapshot, so counts since the break start at zero
            // instead of at the running totals.
            _baselineKeys = snapshot.Keystrokes;
            _baselineMouseMeters = snapshot.MouseMeters;
        }

        /// <summary>
        /// Updates state transitions based on presence, input activity, and posture analysis.
        /// </summary>
        public BreakStatus Update(PostureAnalysis posture, ActivitySnapshot activity, AppSettings settings)
        {
            DateTime now = activity.Timestamp;
            bool fullBreakCompleted = false;

            // Settings below one minute are raised to one, so a zero or negative value cannot make
            // an absence count as a break at once.
            TimeSpan minimumBreak = TimeSpan.FromMinutes(Math.Max(1, settings.MinimumBreakMinutes));

            // Evaluate user absence (stand-up cycle)
            bool isAbsent = posture.State == "SIN PRESENCIA";
            if (isAbsent)
            {
                // Keeps the first absent timestamp, so the absence duration grows across
                // consecutive absent samples.
                _absenceSince ??= now;
            }
            else
            {
                _absenceSince = null;
            }

            TimeSpan absenceDuration = _absenceSince.HasValue
                ? now - _absenceSince.Value
                : TimeSpan.Zero;

            // Absence and idle inputs must both cover the real standing rest.
            bool isStandingBreakComplete = isAbsent
                && absenceDuration >= minimumBreak
                && activity.IdleTime >= minimumBreak;

            // Both checks must hold. Example: with a 5-minute minimum, 6 minutes of camera absence
            // with an IdleTime of 2 minutes does not complete a break.
            if (isStandingBreakComplete)
            {
                if (!_fullBreakActive)
                {
                    _fullBreakActive = true;
                    fullBreakCompleted = true;
                }

                // Runs on every completed sample, not only the first, so the interval start and
                // wrist baselines keep following the clock until the person returns.
                RegisterFullBreak(now, activity);
            }
            else
            {
                _fullBreakActive = false;
            }

            // Never below 30 seconds. Once input idle reaches it, the wrist counters restart on
            // every sample for as long as the idle lasts.
            TimeSpan wristIdleThreshold = TimeSpan.FromSeconds(Math.Max(30, settings.MinimumWristBreakSeconds));

            // Desktop mouse/keyboard inactivity is only physical evidence.
            // Camera absence alone must never reset hand, wrist or fatigue counters.
            if (activity.IdleTime >= wristIdleThreshold)
            {
                RegisterWristBreak(now, activity);
            }

            // A sample is measurable only with a person, a face, enough confidence and a state
            // outside the limited, checking, absent and uncalibrated states; only then can posture
            // be judged good or bad.
            bool postureMeasurable = posture.PersonDetected
                && posture.FaceDetected
                && posture.Confidence >= settings.MinimumPostureConfidence
                && posture.State is not ("LIMITADA" or "COMPROBANDO PRESENCIA" or "SIN PRESENCIA" or "SIN CALIBRAR");
            // Bad posture needs a measurable sample, an issue code other than the listed
            // placeholder codes, and one of the three warning states.
            bool measuredBadPosture = postureMeasurable
                && posture.PrimaryIssue is not ("NONE" or "LOW_CONFIDENCE" or "NO_FACE" or "FACE_NOT_MEASURABLE" or "PRESENCE_TRANSITION" or "NOT_CALIBRATED")
                && posture.State is "MEJORABLE" or "REVISAR POSTURA" or "DEMASIADO CERCA";
            // A degraded state, or a person seen without a face, counts as a gap rather than as
            // good posture.
            bool temporaryMeasurementLoss = posture.State is "LIMITADA" or "COMPROBANDO PRESENCIA"
                || posture.PersonDetected && !posture.FaceDetected;
            // Gaps of up to 2.5 seconds keep a bad-posture run alive, and good posture must hold
            // for 1.25 seconds before the run is cleared.
            TimeSpan postureTransitionGrace = TimeSpan.FromSeconds(2.5);
            TimeSpan postureRecoveryGrace = TimeSpan.FromSeconds(1.25);

            if (measuredBadPosture)
            {
                _goodPostureSince = null;

                // Same-problem partial face losses must not restart the sustained-posture timer.
                if (!string.Equals(_badPostureIssue, posture.PrimaryIssue, StringComparison.Ordinal))
                {
                    _badPostureIssue = posture.PrimaryIssue;
                    _badPostureSince = now;
                    _lastPostureAlertAt = null;
                    _measurementLossSince = null;
                }
                else
                {
                    if (_measurementLossSince.HasValue)
                    {
                        TimeSpan lost = now - _measurementLossSince.Value;
                        // The gap is taken out of both timers. Example: bad since 10:00:00, gap
                        // from 10:00:05, bad again at 10:00:07; lost is 2 seconds, so the start
                        // moves to 10:00:02 and the sustained time reads 5 seconds, not 7. Longer
                        // gaps are not subtracted.
                        if (lost > TimeSpan.Zero && lost <= postureTransitionGrace)
                        {
                            if (_badPostureSince.HasValue)
                            {
                                _badPostureSince = _badPostureSince.Value + lost;
                            }

                            if (_lastPostureAlertAt.HasValue)
                            {
                                _lastPostureAlertAt = _lastPostureAlertAt.Value + lost;
                            }
                        }

                        _measurementLossSince = null;
                    }

                    // Starts a run if none is open, even though the stored issue matches.
                    _badPostureSince ??= now;
                }

                // Refreshed on every bad sample; the gap branch below measures its 2.5-second
                // window from here.
                _lastBadPostureSeenAt = now;
            }
            else if (temporaryMeasurementLoss
                && _badPostureSince.HasValue
                && _lastBadPostureSeenAt.HasValue
                && now - _lastBadPostureSeenAt.Value <= postureTransitionGrace)
            {
                // Keeps the first timestamp of the gap and breaks any good-posture run, so time
                // spent in a gap cannot count toward recovery.
                _measurementLossSince ??= now;
                _goodPostureSince = null;
            }
            else if (postureMeasurable)
            {
                _measurementLossSince = null;
                _goodPostureSince ??= now;

                // Example: good from 10:00:00; a sample at 10:00:01 keeps the bad-posture run, and
                // one at 10:00:01.3 clears it.
                if (now - _goodPostureSince.Value >= postureRecoveryGrace)
                {
                    ResetPosturePersistence();
                }
            }
            else
            {
                // Any other sample, such as absence or a gap that has outlasted its grace, ends
                // the run at once.
                ResetPosturePersistence();
            }

            // The interval is at least 1 minute, and the remaining time is clamped at zero once
            // the break is overdue.
            TimeSpan fullElapsed = now - _cycleStart;
            TimeSpan fullInterval = TimeSpan.FromMinutes(Math.Max(1, settings.BreakIntervalMinutes));
            TimeSpan fullRemaining = fullInterval - fullElapsed;
            if (fullRemaining < TimeSpan.Zero) fullRemaining = TimeSpan.Zero;

            // Clamped at zero in case a counter reads below its baseline.
            long keysSinceBreak = Math.Max(0, activity.Keystrokes - _baselineKeys);
            double mouseSinceBreak = Math.Max(0, activity.MouseMeters - _baselineMouseMeters);
            TimeSpan wristElapsed = now - _wristCycleStart;

            // Calculate wrist break progress out of 100% (3 conditions)
            double keyRatio = settings.WristBreakAfterKeystrokes <= 0 ? 0 : (double)keysSinceBreak / settings.WristBreakAfterKeystrokes;
            // A setting of zero or less turns its criterion off by fixing its ratio at 0.
            double mouseRatio = settings.WristBreakAfterMouseMeters <= 0 ? 0 : mouseSinceBreak / settings.WristBreakAfterMouseMeters;
            double typingTimeRatio = settings.WristBreakAfterMinutes <= 0 ? 0 : wristElapsed.TotalMinutes / settings.WristBreakAfterMinutes;

            // Progress is the highest of the three ratios. Example: 600 of 1000 keystrokes is 0.6
            // and 20 of 25 minutes is 0.8, so progress is 80; ratios past 1.0 are clamped to 100.
            int wristProgressPct = (int)Math.Clamp(Math.Round(Math.Max(keyRatio, Math.Max(mouseRatio, typingTimeRatio)) * 100), 0, 100);

            bool fullBreakDue = fullElapsed >= fullInterval;
            // Progress is computed even when wrist breaks are disabled; only the due flag honors
            // EnableWristBreaks.
            bool wristBreakDue = settings.EnableWristBreaks && (keyRatio >= 1.0 || mouseRatio >= 1.0 || typingTimeRatio >= 1.0);

            // The minimum bad-posture time is at least 1 second.
            bool postureBreakDue = measuredBadPosture
                && _badPostureSince.HasValue
                && now - _badPostureSince.Value >= TimeSpan.FromSeconds(Math.Max(1, settings.MinimumBadPostureSeconds));

            // Stand and wrist alerts fire once per cycle; their flags are cleared only by
            // RegisterFullBreak and RegisterWristBreak.
            bool showStandAlert = fullBreakDue && !_standAlertSent;
            bool showWristAlert = wristBreakDue && !_wristAlertSent;
            TimeSpan postureReminderInterval = TimeSpan.FromSeconds(Math.Max(1, settings.PostureReminderRepeatSeconds));
            // The first alert of a run fires when the sustained time reaches the minimum, and
            // later alerts wait the repeat interval after the last one.
            bool showPostureAlert = postureBreakDue && (!_lastPostureAlertAt.HasValue || now - _lastPostureAlertAt.Value >= postureReminderInterval);

            if (showStandAlert)
            {
                _standAlertSent = true;
            }

            if (showWristAlert)
            {
                _wristAlertSent = true;
            }

            if (showPostureAlert)
            {
                _lastPostureAlertAt = now;
            }

            TimeSpan sustainedDuration = _badPostureSince.HasValue
                ? now - _badPostureSince.Value
                : TimeSpan.Zero;
            // Clamped at zero so the reported duration is never negative.
            if (sustainedDuration < TimeSpan.Zero)
            {
                sustainedDuration = TimeSpan.Zero;
            }

            TimeSpan nextReminder = TimeSpan.Zero;
            // Before the first alert the countdown runs to the minimum sustained time, and
            // afterwards to the next repeat. Example: a 30-second minimum with 12 seconds
            // sustained gives 18 seconds; a 60-second repeat with the last alert 45 seconds ago
            // gives 15 seconds.
            if (_badPostureSince.HasValue && !string.IsNullOrWhiteSpace(_badPostureIssue))
            {
                TimeSpan minimumSustained = TimeSpan.FromSeconds(Math.Max(1, settings.MinimumBadPostureSeconds));
                if (!_lastPostureAlertAt.HasValue)
                {
                    nextReminder = minimumSustained - sustainedDuration;
                }
                else
                {
                    nextReminder = postureReminderInterval - (now - _lastPostureAlertAt.Value);
                }

                if (nextReminder < TimeSpan.Zero)
                {
                    nextReminder = TimeSpan.Zero;
                }
            }

            // SustainedPostureIssue is empty unless a bad-posture run is open.
            return new BreakStatus(fullElapsed, fullRemaining, keysSinceBreak, mouseSinceBreak, wristProgressPct, showStandAlert, showWristAlert, showPostureAlert, fullBreakCompleted)
            {
                SustainedPostureIssue = _badPostureSince.HasValue ? _badPostureIssue : string.Empty,
                SustainedPostureDuration = sustainedDuration,
                NextPostureReminder = nextReminder,
                PostureMeasurable = postureMeasurable
            };
        }

        /// <summary>
        /// Clears every posture timer and the stored issue, so the next bad sample starts a fresh
        /// run with no alert history.
        /// </summary>
        private void ResetPosturePersistence()
        {
            _badPostureIssue = string.Empty;
            _badPostureSince = null;
            _lastBadPostureSeenAt = null;
            _measurementLossSince = null;
            _lastPostureAlertAt = null;
            _goodPostureSince = null;
        }

        /// <summary>
        /// A full break also counts as a wrist break and re-arms the stand alert.
        /// </summary>
        private void RegisterFullBreak(DateTime now, ActivitySnapshot activity)
        {
            _cycleStart = now;
            _standAlertSent = false;
            RegisterWristBreak(now, activity);
        }

        /// <summary>
        /// Moves the wrist cycle start and both baselines to this sample and re-arms the wrist
        /// alert.
        /// </summary>
        private void RegisterWristBreak(DateTime now, ActivitySnapshot activity)
        {
            _wristCycleStart = now;
            _baselineKeys = activity.Keystrokes;
            _baselineMouseMeters = activity.MouseMeters;
            _wristAlertSent = false;
        }
    }
}
