/*
 * Counts posture-correction episodes. An eligible deviation opens one pending episode and adds an
 * opportunity, and improvement within the window marks that episode effective. While an episode is
 * pending, new deviations are not counted. Snapshot turns the counters into a percentage.
 */
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Ergonomics;

/// <summary>
/// Records episodes where a deviation is corrected. Absence and calibration
/// states are not counted, and an episode has 90 seconds to improve.
/// </summary>
public sealed class CorrectionLearningService
{
    private string? _pendingIssue;
    private int _pendingScore;
    private DateTime _pendingSince;
    private long _opportunities;
    private long _effective;
    private string _lastIssue = "NONE";

    public void Reset()
    {
        _pendingIssue = null;
        _pendingScore = 0;
        _pendingSince = default;
        _opportunities = 0;
        _effective = 0;
        _lastIssue = "NONE";
    }

    public CorrectionLearningSnapshot Update(PostureAnalysis posture, AppSettings settings, DateTime now)
    {
        // Skipped frames still age a pending episode toward its limit.
        if (!settings.EnableCorrectionLearning
            || !posture.FaceDetected
            || posture.State is "LIMITADA" or "SIN CALIBRAR")
            return Snapshot();

        bool eligibleDeviation = posture.PrimaryIssue is not ("NONE" or "LOW_CONFIDENCE" or "NO_FACE" or "FACE_NOT_MEASURABLE" or "PRESENCE_TRANSITION" or "NOT_CALIBRATED");
        if (_pendingIssue is null && eligibleDeviation && posture.State != "CORRECTA")
        {
            _pendingIssue = posture.PrimaryIssue;
            _pendingScore = posture.Score;
            _pendingSince = now;
            _lastIssue = posture.PrimaryIssue;
            _opportunities++;
        }
        else if (_pendingIssue is not null)
        {
            // Improvement means reaching CORRECTA or gaining at least 12 points over the score
            // recorded at the start; for example, an episode opened at 60 succeeds at 72.
            bool improved = posture.State == "CORRECTA"
                || posture.Score >= _pendingScore + 12;
            if (improved && now - _pendingSince <= TimeSpan.FromSeconds(90))
            {
                _effective++;
                _pendingIssue = null;
            }
            else if (now - _pendingSince > TimeSpan.FromSeconds(90))
            {
                // After the window an episode can no longer count as effective, but it stays
                // pending, which blocks new episodes, until posture is CORRECTA or no eligible
                // issue remains.
                if (posture.State == "CORRECTA" || !eligibleDeviation)
                    _pendingIssue = null;
            }
        }

        if (!eligibleDeviation && posture.State == "CORRECTA"
            && _pendingIssue is not null && now - _pendingSince > TimeSpan.FromSeconds(90))
            _pendingIssue = null;

        return Snapshot();
    }

    private CorrectionLearningSnapshot Snapshot()
    {
        // Math.Round uses banker's rounding here, so 1 of 8 gives 12 while 2 of 3 gives 67.
        var percent = _opportunities <= 0 ? 0 : (int)Math.Round(_effective * 100.0 / _opportunities);
        return new CorrectionLearningSnapshot(_opportunities, _effective, Math.Clamp(percent, 0, 100), _lastIssue);
    }
}
