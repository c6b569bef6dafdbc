/*
 * Detects a gradual fall in posture Score by storing a sample at most every 5 seconds within a
 * time window and comparing the average of the oldest samples with that of the newest. A detection
 * raises one alert, which re-arms only after the drop shrinks to about half the minimum.
 * Unmeasurable samples return an empty snapshot but keep the stored samples.
 */
using ErgoWatchPro.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ErgoWatchPro.Ergonomics
{
    public sealed class PostureDriftMonitor
    {
        /// <summary>
        /// Kept oldest first; entries older than the window are dropped from the front.
        /// </summary>
        private readonly Queue<(DateTime Time, int Score)> _samples = new();
        private bool _alertSent;
        private DateTime _lastSampleTime;

        public void Reset()
        {
            _samples.Clear();
            _alertSent = false;
            _lastSampleTime = default;
        }

        public PostureDriftSnapshot Update(
            PostureAnalysis posture,
            AppSettings settings,
            DateTime now)
        {
            bool measurable = settings.EnablePostureDrift
                && posture.FaceDetected
                && posture.State is not ("LIMITADA" or "SIN CALIBRAR");

            if (!measurable)
            {
                return new PostureDriftSnapshot(false, 0, TimeSpan.Zero, false);
            }

            // Samples closer than 5 seconds to the last stored one are not stored; the snapshot is
            // recomputed from the stored samples and never shows an alert.
            if (_lastSampleTime != default && now - _lastSampleTime < TimeSpan.FromSeconds(5))
            {
                return CurrentSnapshot(settings, now);
            }

            _lastSampleTime = now;
            _samples.Enqueue((now, posture.Score));

            TimeSpan window = TimeSpan.FromMinutes(Math.Clamp(settings.PostureDriftWindowMinutes, 5, 60));
            while (_samples.Count > 0 && now - _samples.Peek().Time > window)
            {
                _samples.Dequeue();
            }

            if (_samples.Count < 12)
            {
                return new PostureDriftSnapshot(false, 0, _samples.Count > 0 ? now - _samples.Peek().Time : TimeSpan.Zero, false);
            }

            var all = _samples.ToArray();
            TimeSpan observed = now - all[0].Time;
            // The observed span must reach a third of the window, kept between 2 and 5 minutes: a
            // 15-minute window needs 5 minutes, and a 6-minute window needs 2.
            if (observed < TimeSpan.FromMinutes(Math.Min(5, Math.Max(2, settings.PostureDriftWindowMinutes / 3.0))))
            {
                return new PostureDriftSnapshot(false, 0, observed, false);
            }

            // Example: 40 samples give slices of 10; if the first slice averages 80 and the last
            // averages 68, the drop is 12. A rise counts as a drop of 0.
            int slice = Math.Max(5, all.Length / 4);
            double firstAverage = all.Take(slice).Average(x => x.Score);
            double lastAverage = all.TakeLast(slice).Average(x => x.Score);
            int drop = (int)Math.Round(Math.Max(0, firstAverage - lastAverage));
            bool detected = drop >= Math.Clamp(settings.PostureDriftMinimumDrop, 5, 35);

            bool show = detected && !_alertSent;
            if (detected)
            {
                _alertSent = true;
            }
            else if (drop <= Math.Max(3, settings.PostureDriftMinimumDrop / 2))
            {
                // Re-arming needs the drop at or below half the configured minimum, and at least
                // 3, so a drop hovering near the threshold does not alert repeatedly.
                _alertSent = false;
            }

            return new PostureDriftSnapshot(detected, drop, observed, show);
        }

        private PostureDriftSnapshot CurrentSnapshot(AppSettings settings, DateTime now)
        {
            if (_samples.Count < 2)
            {
                return new PostureDriftSnapshot(false, 0, TimeSpan.Zero, false);
            }

            var all = _samples.ToArray();
            // Uses smaller slices of at least 2 and a fixed 2-minute span in place of the
            // 12-sample and window-based checks.
            int slice = Math.Max(2, all.Length / 4);
            double firstAverage = all.Take(slice).Average(x => x.Score);
            double lastAverage = all.TakeLast(slice).Average(x => x.Score);
            int drop = (int)Math.Round(Math.Max(0, firstAverage - lastAverage));
            TimeSpan observed = now - all[0].Time;
            return new PostureDriftSnapshot(
                observed >= TimeSpan.FromMinutes(2) && drop >= Math.Clamp(settings.PostureDriftMinimumDrop, 5, 35),
                drop,
                observed,
                false);
        }
    }
}
