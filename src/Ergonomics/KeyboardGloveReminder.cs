using System;
using ErgoWatchPro.Activity;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Ergonomics
{
    /// <summary>
    /// Reminds the user to put on the keyboard gloves.
    ///
    /// The reminder is tied to real keyboard input and a significant idle gap,
    /// so it appears when the person sits down or returns to work after a break,
    /// but avoids repeating constantly during the same typing session.
    /// </summary>
    public sealed class KeyboardGloveReminder
    {
        private long _lastKeystrokes;
        private DateTime? _lastTypingAt;
        private DateTime _lastReminderAt = DateTime.MinValue;
        private bool _hasSeenTyping;

        public void Reset(ActivitySnapshot snapshot)
        {
            _lastKeystrokes = snapshot.Keystrokes;
            _lastTypingAt = null;
            _lastReminderAt = DateTime.MinValue;
            _hasSeenTyping = false;
        }

        /// <summary>
        /// Updates the keyboard activity baseline and reports whether a new typing
        /// session has started after enough inactivity. The first keystroke observed
        /// after the monitoring begins also qualifies, so opening the workstation
        /// with the person already seated still gives a useful reminder.
        /// </summary>
        public bool Update(ActivitySnapshot snapshot, AppSettings settings)
        {
            long current = snapshot.Keystrokes;

            if (!settings.EnableKeyboardGloveReminder || !settings.EnableKeyboardMonitoring)
            {
                // The baseline is kept current while disabled, so turning the reminder on does not
                // treat earlier keystrokes as new typing.
                _lastKeystrokes = current;
                return false;
            }

            // Only rising keystroke counts count as typing; samples with no change or a lower
            // count leave all state as it is.
            if (current <= _lastKeystrokes)
            {
                return false;
            }

            _lastKeystrokes = current;

            DateTime now = snapshot.Timestamp;

            // Idle gap clamped to 1–120 minutes and cooldown to 5–480 minutes, whatever the
            // settings say.
            TimeSpan idleThreshold = TimeSpan.FromMinutes(Math.Clamp(
                settings.GloveReminderIdleMinutes,
                1,
                120));

            TimeSpan cooldown = TimeSpan.FromMinutes(Math.Clamp(
                settings.GloveReminderCooldownMinutes,
                5,
                480));

            // The idle gap is measured between keystroke increases, not from system idle time.
            bool enoughIdle = _lastTypingAt.HasValue
                && now - _lastTypingAt.Value >= idleThreshold;

            // The first observed typing qualifies even without a prior idle gap.
            bool firstTypingObserved = !_hasSeenTyping;
            _hasSeenTyping = true;
            _lastTypingAt = now;

            if (!firstTypingObserved && !enoughIdle)
            {
                return false;
            }

            // _lastReminderAt starts at MinValue, so the first qualifying session always passes
            // the cooldown.
            if (now - _lastReminderAt < cooldown)
            {
                return false;
            }

            _lastReminderAt = now;
            return true;
        }
    }
}
