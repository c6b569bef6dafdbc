/*
 * Counts head-mobility repetitions by running one phase machine on yaw percent and another on roll
 * degrees; the yaw machine is checked first, and roll only when no turn was counted on that
 * sample. Each machine moves from Center to FirstExtreme, CenterAfterFirst and OppositeExtreme,
 * and a return to center from the opposite side completes a repetition. Register keeps counted
 * events at least 4 seconds apart. A repetition left unfinished more than 25 seconds after its
 * start drops back to Center. Totals and the last event persist until Reset.
 */
using System;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Ergonomics
{
    /// <summary>
    /// Detects deliberate head-mobility exercises: partial right/left turns and
    /// lateral tilts. A valid repetition is center -> one extreme -> center ->
    /// opposite extreme -> center. Normal posture fluctuations are ignored.
    /// </summary>
    public sealed class PosturalMovementMonitor
    {
        private enum Phase { Center, FirstExtreme, CenterAfterFirst, OppositeExtreme }

        private Phase _yawPhase = Phase.Center;
        private int _yawDirection;
        /// <summary>
        /// Time the first extreme was confirmed. It stays default until then, which keeps the
        /// 25-second timeout from applying.
        /// </summary>
        private DateTime _yawStarted;
        /// <summary>
        /// Samples counted toward entering an extreme phase.
        /// </summary>
        private int _yawExtremeSamples;

        private Phase _rollPhase = Phase.Center;
        private int _rollDirection;
        private DateTime _rollStarted;
        private int _rollExtremeSamples;

        private int _total;
        private int _turns;
        private int _tilts;
        private DateTime? _lastAt;
        private string _lastType = string.Empty;
        /// <summary>
        /// Time of the last counted event of either kind; both axes share it for the 4-second
        /// spacing.
        /// </summary>
        private DateTime _lastEvent = DateTime.MinValue;

        public void Reset()
        {
            _yawPhase = Phase.Center;
            _yawDirection = 0;
            _yawExtremeSamples = 0;
            _rollPhase = Phase.Center;
            _rollDirection = 0;
            _rollExtremeSamples = 0;
            _total = 0;
            _turns = 0;
            _tilts = 0;
            _lastAt = null;
            _lastType = string.Empty;
            _lastEvent = DateTime.MinValue;
        }

        public PosturalMovementSnapshot Update(PostureAnalysis posture, AppSettings settings, DateTime now)
        {
            bool measurable = settings.EnablePosturalMovementDetection
                && posture.FaceDetected
                && posture.EyesDetected
                && posture.State is not ("LIMITADA" or "SIN CALIBRAR")
                && posture.Confidence >= settings.MinimumPostureConfidence;

            if (!measurable)
            {
                // Unmeasurable samples leave the phases in place, so a short face loss does not
                // break a repetition, but phases older than 25 seconds still expire.
                ResetTransientIfExpired(now);
                return Snapshot(false);
            }

            // Example: a threshold of 20 gives a center band of 7.6 on both axes and a tilt
            // threshold of 15. For small thresholds the floors of 5 and 2.5 take over.
            int turnThreshold = Math.Max(5, settings.PosturalMovementThreshold);
            double turnCenter = Math.Max(2.5, turnThreshold * 0.38d);
            double tiltCenter = Math.Max(2.5, turnThreshold * 0.38d);
            bool completed = false;
            string type = string.Empty;

            if (UpdateAxis(posture.HeadYawPercent, turnThreshold, turnCenter, now, ref _yawPhase, ref _yawDirection, ref _yawStarted, ref _yawExtremeSamples))
            {
                // If Register rejects the turn, roll is still evaluated on this sample; either way
                // the yaw machine has already returned to Center.
                completed = Register("TURN", now);
                if (completed)
                {
                    type = "TURN";
                    _turns++;
                }
            }

            double tiltThreshold = Math.Max(5d, turnThreshold * 0.75d);
            if (!completed && UpdateAxis(posture.HeadRollDegrees, tiltThreshold, tiltCenter, now, ref _rollPhase, ref _rollDirection, ref _rollStarted, ref _rollExtremeSamples))
            {
                completed = Register("TILT", now);
                if (completed)
                {
                    type = "TILT";
                    _tilts++;
                }
            }

            if (completed)
            {
                _total++;
                _lastAt = now;
                _lastType = type;
            }

            return Snapshot(completed);
        }

        private bool Register(string type, DateTime now)
        {
            // Events closer than 4 seconds to the last counted event are not counted, whichever
            // axis produced them.
            if (now - _lastEvent < TimeSpan.FromSeconds(4))
            {
                return false;
            }

            _lastEvent = now;
            return true;
        }

        private static bool UpdateAxis(
            double value,
            double extreme,
            double center,
            DateTime now,
            ref Phase phase,
            ref int direction,
            ref DateTime started,
            ref int extremeSamples)
        {
            // The timeout is measured from started, which moves forward only on entering
            // FirstExtreme or on seeing the first direction again in CenterAfterFirst.
            if (phase != Phase.Center
                && started != default
                && now - started > TimeSpan.FromSeconds(25))
            {
                phase = Phase.Center;
                direction = 0;
                extremeSamples = 0;
            }

            // Sign is 0 inside the thresholds. The center band is narrower, so values between the
            // two are neither extreme nor centered and do not advance the phase.
            int sign = value <= -extreme ? -1 : value >= extreme ? 1 : 0;
            bool nearCenter = Math.Abs(value) <= center;

            switch (phase)
            {
                case Phase.Center:
                    // Two samples in a row beyond either threshold are needed, and a sample inside
                    // resets the count; the direction is taken from the second sample.
                    if (sign != 0)
                    {
                        extremeSamples++;
                        if (extremeSamples >= 2)
                        {
                            direction = sign;
                            started = now;
                            phase = Phase.FirstExtreme;
                            extremeSamples = 0;
                        }
                    }
                    else
                    {
                        extremeSamples = 0;
                    }
                    break;

                case Phase.FirstExtreme:
                    if (nearCenter)
                    {
                        phase = Phase.CenterAfterFirst;
                    }
                    break;

                case Phase.CenterAfterFirst:
                    // Opposite samples need not be consecutive here, because other samples do not
                    // reset the count. Returning to the first extreme renews the timeout instead.
                    if (sign == -direction)
                    {
                        extremeSamples++;
                        if (extremeSamples >= 2)
                        {
                            phase = Phase.OppositeExtreme;
                            extremeSamples = 0;
                        }
                    }
                    else if (sign == direction)
                    {
                        started = now;
                    }
                    break;

                case Phase.OppositeExtreme:
                    // Completion requires the value to be back within the center band, not merely
                    // below the threshold.
                    if (nearCenter)
                    {
                        phase = Phase.Center;
                        direction = 0;
                        extremeSamples = 0;
                        return true;
                    }
                    break;
            }

            return false;
        }

        private void ResetTransientIfExpired(DateTime now)
        {
            // Checks only the start time, so it also fires for an axis already in Center; the
            // reset is then without effect.
            if (_yawStarted != default && now - _yawStarted > TimeSpan.FromSeconds(25))
            {
                _yawPhase = Phase.Center;
                _yawDirection = 0;
                _yawExtremeSamples = 0;
            }

            if (_rollStarted != default && now - _rollStarted > TimeSpan.FromSeconds(25))
            {
                _rollPhase = Phase.Center;
                _rollDirection = 0;
                _rollExtremeSamples = 0;
            }
        }

        private PosturalMovementSnapshot Snapshot(bool completed) => new(_total, _turns, _tilts, completed, _lastType, _lastAt);
    }
}
