/*
 * Plays Windows system cue sounds and speaks text through the SAPI COM voice, after filtering
 * requests by settings, quiet hours and per-category cooldowns. The public speak methods apply
 * different subsets of those checks, then all hand off to SpeakCoreAsync. SpeakCoreAsync lets one
 * utterance run at a time through a single-permit semaphore and runs the blocking SAPI call on a
 * thread-pool thread. COM objects are created per call and released in finally blocks. Static
 * timestamps record the last cue, the last speech success and the last speech failure, and
 * SpeechHealthy compares the last two.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Media;
using System.Runtime.InteropServices;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Services;

public static class AudioService
{
    public static DateTime LastCueUtc => _lastCueUtc;

    public static DateTime LastSpeechSuccessUtc => _lastSpeechSuccessUtc;

    public static DateTime LastSpeechFailureUtc => _lastSpeechFailureUtc;

    /// <summary>
    /// Both timestamps start at MinValue, so this is true before any speech. It becomes false after
    /// a failure and true again after the next success.
    /// </summary>
    public static bool SpeechHealthy => _lastSpeechFailureUtc <= _lastSpeechSuccessUtc;

    /// <summary>
    /// A single permit, so a second utterance waits asynchronously until the first has finished
    /// speaking.
    /// </summary>
    private static readonly SemaphoreSlim SpeechGate = new(1, 1);
    private static readonly object CooldownLock = new();
    /// <summary>
    /// Only read or written under CooldownLock. A missing category reads as MinValue, so the first
    /// request in each category always passes the cooldown check.
    /// </summary>
    private static readonly Dictionary<AudioAlertCategory, DateTime> LastSpeechUtc = new();
    private static DateTime _lastCueUtc = DateTime.MinValue;
    private static DateTime _lastSpeechSuccessUtc = DateTime.MinValue;
    private static DateTime _lastSpeechFailureUtc = DateTime.MinValue;

    public static IReadOnlyList<InstalledVoiceInfo> GetInstalledVoices()
    {
        var voices = new List<InstalledVoiceInfo>();
        dynamic? speaker = null;
        dynamic? collection = null;

        try
        {
            var speechType = Type.GetTypeFromProgID("SAPI.SpVoice");
            if (speechType is null)
            {
                return voices;
            }

            speaker = Activator.CreateInstance(speechType);
            if (speaker is null)
            {
                return voices;
            }

            // Empty required and optional attribute filters make SAPI return every installed
            // voice.
            collection = speaker.GetVoices("", "");

            var count = (int)collection!.Count;
            for (var index = 0; index < count; index++)
            {
                dynamic? token = null;
                try
                {
                    // If reading any one token fails, that voice is skipped and the loop moves on
                    // to the next index.
                    token = collection!.Item(index);
                    string id = token!.Id?.ToString() ?? string.Empty;
                    string displayName = token!.GetDescription()?.ToString() ?? id;
                    string language = string.Empty;
                    // A voice whose Language attribute can't be read is still listed, with an
                    // empty language.
                    try
                    {
                        language = token!.GetAttribute("Language")?.ToString() ?? string.Empty;
                    }
                    catch
                    {
                    }

                    // Voices without an id are dropped, because SpeakSapi selects voices by
                    // matching this id.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        voices.Add(new InstalledVoiceInfo(id, displayName, language));
                    }
                }
                catch
                {
                }
                finally
                {
                    ReleaseCom(token);
                }
            }
        }
        catch (Exception ex)
        {
            StabilityService.Log("AudioVoiceEnumeration", ex);
        }
        finally
        {
            ReleaseCom(collection);
            ReleaseCom(speaker);
        }

        // Sorted by display name, ignoring case. If enumeration fails partway, the voices
        // collected so far are still returned.
        return voices.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// This only checks that the ProgID is registered and creates no instance, so a true result
    /// doesn't prove that speaking will succeed.
    /// </summary>
    public static bool IsSpeechAvailable()
    {
        try
        {
            return Type.GetTypeFromProgID("SAPI.SpVoice") is not null;
        }
        catch
        {
            return false;
        }
    }

    public static void PlayCue(AppSettings settings, AudioAlertCategory category)
    {
        // A cue suppressed here leaves _lastCueUtc unchanged.
        if (!settings.EnableSound || IsQuietHours(settings, DateTime.Now))
        {
            return;
        }

        try
        {
            // An unknown or null style falls back to Asterisk, the same sound as Soft.
            switch (settings.AudioCueStyle)
            {
                case "Soft": SystemSounds.Asterisk.Play(); break;
                case "Standard": SystemSounds.Beep.Play(); break;
                case "Attention": SystemSounds.Exclamation.Play(); break;
                case "Minimal": SystemSounds.Question.Play(); break;
                default: SystemSounds.Asterisk.Play(); break;
            }
            _lastCueUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            StabilityService.Log("AudioCue", ex);
        }
    }

    public static Task SpeakAsync(string text, AppSettings settings, AudioAlertCategory category, bool force = false)
    {
        if (string.IsNullOrWhiteSpace(text) || !settings.EnableVoiceGuidance)
        {
            return Task.CompletedTask;
        }

        // force skips the category toggle, quiet hours and the cooldown, but never the empty-text
        // check or the EnableVoiceGuidance switch.
        if (!force && !CategoryEnabled(settings, category))
        {
            return Task.CompletedTask;
        }

        if (!force && IsQuietHours(settings, DateTime.Now))
        {
            return Task.CompletedTask;
        }

        if (!force)
        {
            lock (CooldownLock)
            {
                // Posture uses its own repeat interval clamped to 1..600 seconds. Other categories
                // use a cooldown of 5..600, so a setting of 2 becomes 5 seconds.
                var cooldown = category == AudioAlertCategory.Posture
                    ? Math.Clamp(settings.PostureReminderRepeatSeconds, 1, 600)
                    : Math.Clamp(settings.SpeechCooldownSeconds, 5, 600);

                // For example, with a 30-second cooldown and the last Break spoken at 10:00:00, a
                // request at 10:00:20 (20 s < 30 s) is dropped, while one at 10:00:31 is spoken.
                if (DateTime.UtcNow - LastSpeechUtc.GetValueOrDefault(category) < TimeSpan.FromSeconds(cooldown))
                {
                    return Task.CompletedTask;
                }

                // The time is stamped inside the lock, before speaking, so a concurrent request in
                // the same category is rejected. The slot is used up even if speech later fails.
                LastSpeechUtc[category] = DateTime.UtcNow;
            }
        }

        return SpeakCoreAsync(text, settings.SpeechVoiceId, settings.SpeechVolume, settings.SpeechRate);
    }

    /// <summary>
    /// Unlike SpeakAsync with the Posture category, this path has no cooldown, so every call is
    /// spoken unless muted or in quiet hours.
    /// </summary>
    public static Task SpeakPostureCorrectionAsync(string text, AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(text) || !settings.EnableVoiceGuidance || !settings.SpeakPostureAlerts)
        {
            return Task.CompletedTask;
        }

        if (IsQuietHours(settings, DateTime.Now))
        {
            return Task.CompletedTask;
        }

        return SpeakCoreAsync(text, settings.SpeechVoiceId, settings.SpeechVolume, settings.SpeechRate);
    }

    /// <summary>
    /// No settings, quiet-hours or cooldown checks; the text, voice and levels go straight to the
    /// speech engine.
    /// </summary>
    public static Task SpeakTestAsync(string text, string? voiceId, int volume, int rate)
    {
        return SpeakCoreAsync(text, voiceId, volume, rate);
    }

    /// <summary>
    /// Ignores EnableVoiceGuidance and the category toggles; only empty text and quiet hours block
    /// it.
    /// </summary>
    public static Task SpeakDirectAsync(string text, AppSettings settings)
    {
        if (string.IsNullOrWhiteSpace(text) || IsQuietHours(settings, DateTime.Now))
        {
            return Task.CompletedTask;
        }

        return SpeakCoreAsync(text, settings.SpeechVoiceId, settings.SpeechVolume, settings.SpeechRate);
    }

    /// <summary>
    /// Plays even when sound is disabled or quiet hours are active.
    /// </summary>
    public static void PlayTestCue(string style)
    {
        try
        {
            switch (style)
            {
                case "Soft": SystemSounds.Asterisk.Play(); break;
                case "Standard": SystemSounds.Beep.Play(); break;
                case "Attention": SystemSounds.Exclamation.Play(); break;
                case "Minimal": SystemSounds.Question.Play(); break;
                default: SystemSounds.Asterisk.Play(); break;
            }
            _lastCueUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            StabilityService.Log("AudioTestCue", ex);
        }
    }

    public static bool IsQuietHours(AppSettings settings, DateTime now)
    {
        if (!settings.EnableAudioQuietHours)
        {
            return false;
        }

        // Times parse with the invariant culture, for example "22:00". If either value is
        // unparseable, quiet hours are treated as off.
        if (!TimeSpan.TryParse(settings.AudioQuietHoursStart, CultureInfo.InvariantCulture, out var start) ||
            !TimeSpan.TryParse(settings.AudioQuietHoursEnd, CultureInfo.InvariantCulture, out var end))
        {
            return false;
        }

        var current = now.TimeOfDay;
        // Equal start and end times make the whole day quiet.
        if (start == end)
        {
            return true;
        }

        if (start < end)
        {
            return current >= start && current < end;
        }

        // The window wraps past midnight. For 22:00–07:00, 23:30 and 06:59 are quiet, while 12:00
        // is not.
        return current >= start || current < end;
    }

    private static bool CategoryEnabled(AppSettings settings, AudioAlertCategory category)
    {
        // Any unlisted category is never spoken unless the caller forces it.
        return category switch
        {
            AudioAlertCategory.Posture => settings.SpeakPostureAlerts,
            AudioAlertCategory.Break => settings.SpeakBreakAlerts,
            AudioAlertCategory.Visual => settings.SpeakVisualAlerts,
            AudioAlertCategory.Respiratory => settings.SpeakRespiratoryAlerts,
            AudioAlertCategory.Hygiene => settings.SpeakHygieneAlerts,
            AudioAlertCategory.System => settings.SpeakSystemStatus,
            AudioAlertCategory.Calibration => settings.SpeakCalibrationStatus,
            AudioAlertCategory.Positive => settings.SpeakPositiveFeedback,
            _ => false,
        };
    }

    private static async Task SpeakCoreAsync(string text, string? voiceId, int volume, int rate)
    {
        // The gate is taken before Task.Run, so at most one SAPI voice speaks at a time. The
        // finally block releases it even when speaking throws.
        await SpeechGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Speak with flag 0 blocks until the utterance ends, so the thread-pool hop keeps that
            // wait off the caller's thread.
            await Task.Run(() => SpeakSapi(text, voiceId, volume, rate)).ConfigureAwait(false);
            _lastSpeechSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so the returned task still completes
            // normally. Callers can see the failure only through LastSpeechFailureUtc or
            // SpeechHealthy.
            _lastSpeechFailureUtc = DateTime.UtcNow;
            StabilityService.Log("TextToSpeech", ex);
        }
        finally
        {
            SpeechGate.Release();
        }
    }

    private static void SpeakSapi(string text, string? voiceId, int volume, int rate)
    {
        dynamic? speaker = null;
        dynamic? token = null;
        dynamic? collection = null;
        try
        {
            var speechType = Type.GetTypeFromProgID("SAPI.SpVoice")
                ?? throw new InvalidOperationException("Windows SAPI is not available.");
            speaker = Activator.CreateInstance(speechType)
                ?? throw new InvalidOperationException("Windows SAPI could not be initialized.");

            // A blank id or "auto" selects a voice by UI language. A specific id that matches no
            // installed voice leaves the engine's default voice in place.
            if (!string.IsNullOrWhiteSpace(voiceId) &&
                !string.Equals(voiceId, "auto", StringComparison.OrdinalIgnoreCase))
            {
                collection = speaker!.GetVoices("", "");
                var count = (int)collection!.Count;
                for (var index = 0; index < count; index++)
                {
                    dynamic? item = null;
                    try
                    {
                        item = collection!.Item(index);
                        if (string.Equals(item!.Id?.ToString(), voiceId, StringComparison.OrdinalIgnoreCase))
                        {
                            speaker!.Voice = item;
                            // The speaker now holds this token, so nulling the local keeps the
                            // finally block from releasing it.
                            item = null;
                            break;
                        }
                    }
                    finally
                    {
                        ReleaseCom(item);
                    }
                }
            }
            else
            {
                try
                {
                    // The locale id is written in hex, for example 1033 becomes "409", which is
                    // the form SAPI's Language attribute query expects.
                    var language = CultureInfo.CurrentUICulture.LCID.ToString("X", CultureInfo.InvariantCulture);
                    collection = speaker!.GetVoices("Language=" + language, "");
                    // If no voice matches the language or the query throws, the default voice
                    // stays selected.
                    if ((int)collection!.Count > 0)
                    {
                        token = collection!.Item(0);
                        speaker!.Voice = token;
                    }
                }
                catch
                {
                }
            }

            // Clamped to SAPI's ranges: volume 0–100 and rate -10 to 10.
            speaker!.Volume = Math.Clamp(volume, 0, 100);
            speaker!.Rate = Math.Clamp(rate, -10, 10);
            speaker!.Speak(text, 0);
        }
        finally
        {
            ReleaseCom(token);
            ReleaseCom(collection);
            ReleaseCom(speaker);
        }
    }

    /// <summary>
    /// Null and non-COM values are ignored, and any exception is swallowed so cleanup in finally
    /// blocks never throws. FinalReleaseComObject drops all runtime references to the object at
    /// once.
    /// </summary>
    private static void ReleaseCom(object? value)
    {
        try
        {
            if (value is not null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }
        catch
        {
        }
    }
}
