/*
 * Builds PostureAnalysis and ActivitySnapshot values for tests without a camera, each timed in
 * seconds from T0. Pose gives a present, fully measured face whose state, angles, brightness and
 * cover can be tuned. Absent and NoEyes derive variants with `with`, changing only detection
 * fields.
 */
using ErgoWatchPro.Activity;
using ErgoWatchPro.Models;

namespace ErgoWatchPro.Tests;

/// <summary>Frames and activity samples the tests build directly.</summary>
internal static class TestData
{
    /// <summary>Mid-morning today, so no sample crosses midnight or the night-time rules.</summary>
    public static readonly DateTime T0 = DateTime.Today.AddHours(10);

    /// <summary>
    /// Fractional seconds are allowed: At(1.2) is T0 plus 1.2 s.
    /// </summary>
    public static DateTime At(double seconds) => T0.AddSeconds(seconds);

    /// <summary>A present person with face and both eyes; the defaults make a good posture.</summary>
    public static PostureAnalysis Pose(string state = "CORRECTA", string issue = "NONE", int score = 90,
        int confidence = 90, double pitch = 0, double yaw = 0, double roll = 0, double brightness = 120,
        int cover = 20) =>
        new(true, true, true, true, roll, pitch, yaw, 100, 0, 0, brightness, confidence, issue, state, "", score,
            cover, "NO_COVER")
        {
            PersonDetected = true, EyeCount = 2, LeftEyeDetected = true, RightEyeDetected = true,
            EyeReliability = "HIGH", FaceCenterYPercent = 50, GlassesEstimate = "PROBABLE_GLASSES"
        };

    /// <summary>
    /// State "SIN PRESENCIA", issue NO_FACE, score and confidence 0, and every detection flag off;
    /// the estimates read NO_FACE.
    /// </summary>
    public static readonly PostureAnalysis Absent = Pose("SIN PRESENCIA", "NO_FACE", 0, 0) with
    {
        FaceDetected = false, EyesDetected = false, PersonDetected = false, EyeCount = 0,
        LeftEyeDetected = false, RightEyeDetected = false, FaceCoverEstimate = "NO_FACE", GlassesEstimate = "NO_FACE"
    };

    public static PostureAnalysis NoEyes(this PostureAnalysis p) =>
        p with { EyeCount = 0, EyesDetected = false, LeftEyeDetected = false, RightEyeDetected = false };

    /// <summary>
    /// Idle time becomes a TimeSpan; keys is a running total, not a per-sample count.
    /// </summary>
    public static ActivitySnapshot Act(double seconds, double idleSeconds = 0, long keys = 0, double meters = 0) =>
        new(At(seconds), TimeSpan.FromSeconds(idleSeconds), keys, 0, 0, meters);
}
