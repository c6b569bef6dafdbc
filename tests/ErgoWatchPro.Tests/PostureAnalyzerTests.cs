using ErgoWatchPro.Activity;
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using ErgoWatchPro.Vision;
using OpenCvSharp;

namespace ErgoWatchPro.Tests;

public class PostureAnalyzerTests
{
    private const string Cascades = "/usr/share/opencv4/haarcascades/";
    internal const string Photo = "/usr/share/doc/opencv-doc/opencv4/html/face_swapped.jpg";

    internal static PostureAnalyzer NewAnalyzer() => new(
        Cascades + "haarcascade_frontalface_default.xml", Cascades + "haarcascade_eye_tree_eyeglasses.xml",
        Cascades + "haarcascade_upperbody.xml", Cascades + "haarcascade_profileface.xml",
        Cascades + "haarcascade_frontalface_alt2.xml", Cascades + "face_detection_yunet_2023mar.onnx",
        Cascades + "haarcascade_eye.xml");

    /// <summary>
    /// The photo turned (degrees, counter-clockwise) and scaled about its centre, border replicated.
    /// </summary>
    internal static Mat Warp(Mat photo, double angle, double scale)
    {
        using var matrix = Cv2.GetRotationMatrix2D(new Point2f(photo.Width / 2f, photo.Height / 2f), angle, scale);
        var warped = new Mat();
        Cv2.WarpAffine(photo, warped, matrix, photo.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
        return warped;
    }

    [X64Fact]
    public void Photo_IsUncalibratedUntilCalibrationIsSaved_ThenJudgedAgainstThatBaseline()
    {
        using var photo = Cv2.ImRead(Photo);
        var settings = new AppSettings();
        using var analyzer = NewAnalyzer();
        analyzer.LoadCalibration(settings);

        var before = analyzer.Analyze(photo, settings, false, false, false);
        Assert.True(before.PersonDetected && before.FaceDetected);
        Assert.Equal(("SIN CALIBRAR", "NOT_CALIBRATED"), (before.State, before.PrimaryIssue));

        var frames = Enumerable.Range(0, 6).Select(_ => photo.Clone()).ToList();
        var result = analyzer.Calibrate(frames, settings, CancellationToken.None, null);
        frames.ForEach(f => f.Dispose());
        Assert.True(result.Success);
        Assert.Equal((6, 6), (result.ValidSamples, result.RequestedSamples));
        analyzer.SaveCalibration(settings, result.QualityScore);
        Assert.True(settings.HasPostureCalibration);
        Assert.Equal(result.QualityScore, settings.CalibrationQualityScore);
        Assert.Equal(before.ObservedFaceWidth, settings.CalibrationFaceWidth, 10.0);

        // A new analyzer that loads the saved settings judges against that baseline.
        using var reloaded = NewAnalyzer();
        reloaded.LoadCalibration(settings);
        PostureAnalysis Judge(double angle, double scale)
        {
            using var frame = Warp(photo, angle, scale);
            return reloaded.Analyze(frame, settings, false, false, false);
        }

        Assert.Equal(("CORRECTA", "NONE"), (Judge(0, 1).State, Judge(0, 1).PrimaryIssue));
        // Turning the image counter-clockwise raises the user's left side: a tilt to the right.
        Assert.Equal("HEAD_TILT_RIGHT", Judge(15, 1).PrimaryIssue);
        Assert.Equal("HEAD_TILT_LEFT", Judge(-15, 1).PrimaryIssue);
        Assert.Equal(("TOO_CLOSE", "DEMASIADO CERCA"), (Judge(0, 1.4).PrimaryIssue, Judge(0, 1.4).State));
        Assert.Equal("TOO_FAR", Judge(0, 0.7).PrimaryIssue);
    }

    [X64Fact]
    public void BlankFrames_GiveNoPerson_AndFailCalibration()
    {
        using var blank = new Mat(480, 640, MatType.CV_8UC3, new Scalar(90, 90, 90));
        var settings = new AppSettings();
        using var analyzer = NewAnalyzer();

        Assert.True(analyzer.Analyze(blank, settings, false, false, false).IsAbsent);
        var result = analyzer.Calibrate([blank, blank, blank, blank], settings, CancellationToken.None, null);
        Assert.False(result.Success);
        Assert.Equal(0, result.ValidSamples);
    }

    [Fact]
    public void PresenceContext_RecentInputKeepsPersonPresent_UntilIdle()
    {
        var absent = new PostureAnalysis(false, false, false, false, 0, 0, 0, 0, 0, 0, 90, 0, "NO_FACE", "SIN PRESENCIA", "No se detecta presencia", 0, 0, "NO_FACE");
        var settings = new AppSettings { AbsenceMinimumSeconds = 8 };
        var presence = new PresenceContextService();
        ActivitySnapshot Idle(int seconds) => new(DateTime.Now, TimeSpan.FromSeconds(seconds), 10, 0, 0, 0);

        var typing = presence.Apply(absent, Idle(2), settings);
        Assert.True(typing.PersonDetected);
        Assert.Equal(("ACTIVITY", "LIMITADA"), (typing.PresenceEvidence, typing.State));
        Assert.True(presence.Apply(absent, Idle(30), settings).IsAbsent);
    }
}
