/*
 * Confirms marked head flexion when HeadPitchPercent stays at or above the configured threshold
 * for the minimum time, and counts each confirmed episode. Any unmeasurable or below-threshold
 * sample ends the episode and restarts the timer. The event count survives such samples, and only
 * Reset clears it.
 */
using ErgoWatchPro.Models;
using System;

namespace ErgoWatchPro.Ergonomics
{
    public sealed class MarkedFlexionMonitor
    {
        private DateTime? _candidateSince;
        private bool _active;
        private int _sessionEvents;

        public void Reset()
        {
            _candidateSince = null;
            _active = false;
            _sessionEvents = 0;
        }

        public MarkedFlexionSnapshot Update(
            PostureAnalysis posture,
            AppSettings settings,
            DateTime now)
        {
            bool measurable = settings.EnableMarkedFlexionDetection
                && posture.FaceDetected
                && posture.EyesDetected
                && posture.State is not ("LIMITADA" or "SIN CALIBRAR");

            if (!measurable)
            {
                _candidateSince = null;
                _active = false;
                return new MarkedFlexionSnapshot(false, false, TimeSpan.Zero, _sessionEvents);
            }

            bool candidate = posture.HeadPitchPercent >= settings.MarkedFlexionThresholdPercent;
            if (!candidate)
            {
                _candidateSince = null;
                _active = false;
                return new MarkedFlexionSnapshot(false, false, TimeSpan.Zero, _sessionEvents);
            }

            _candidateSince ??= now;
            TimeSpan duration = now - _candidateSince.Value;
            // Example: with a 10-second minimum, samples at or above the threshold from 10:00:00
            // onward confirm the episode at 10:00:10.
            bool confirmed = duration >= TimeSpan.FromSeconds(settings.MarkedFlexionMinimumSeconds);
            // True only on the sample that first confirms an episode, so each episode adds exactly
            // one event.
            bool started = confirmed && !_active;
            if (started)
            {
                _sessionEvents++;
            }

            _active = confirmed;
            return new MarkedFlexionSnapshot(_active, started, duration, _sessionEvents);
        }
    }
}
