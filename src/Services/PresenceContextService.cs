using ErgoWatchPro.Activity;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Services;

/// <summary>
/// Keeps a person present when the camera alone would say nobody is there: a face just lost at
/// the frame's edge (CONTINUITY) or keyboard/mouse input within AbsenceMinimumSeconds (ACTIVITY).
/// Either gives state LIMITADA without a face; any other raw analysis passes unchanged. Times come
/// from the activity snapshot.
/// </summary>
public sealed class PresenceContextService
{
    // A face that leaves through an edge counts as present for this long after it was last seen.
    private static readonly TimeSpan EdgeTolerance = TimeSpan.FromSeconds(4);
    private DateTime? _lastEdgeFaceAt;

    public void Reset() => _lastEdgeFaceAt = null;

    public PostureAnalysis Apply(PostureAnalysis raw, ActivitySnapshot activity, AppSettings settings)
    {
        if (raw.FaceDetected)
        {
            // Near the edge: centre within 15% of a side or the top, or past 85% down.
            var atEdge = raw.FaceCenterXPercent is <= 15 or >= 85 || raw.FaceCenterYPercent is <= 12 or >= 85;
            _lastEdgeFaceAt = atEdge ? activity.Timestamp : null;
            return raw;
        }

        if (raw.PersonDetected)
        {
            return raw;
        }

        if (settings.EnableEdgePresenceTolerance && _lastEdgeFaceAt is { } seen && activity.Timestamp - seen <= EdgeTolerance)
        {
            return Present(raw, "CONTINUITY", 50, "Rostro perdido en el borde del encuadre");
        }

        return activity.IdleTime < TimeSpan.FromSeconds(settings.AbsenceMinimumSeconds)
            ? Present(raw, "ACTIVITY", 40, "Presencia por actividad de teclado o ratón")
            : raw;
    }

    private static PostureAnalysis Present(PostureAnalysis raw, string evidence, int confidence, string detail) => raw with
    {
        PersonDetected = true,
        State = "LIMITADA",
        PrimaryIssue = "NO_FACE",
        Detail = detail,
        PresenceEvidence = evidence,
        PresenceConfidence = confidence
    };
}
