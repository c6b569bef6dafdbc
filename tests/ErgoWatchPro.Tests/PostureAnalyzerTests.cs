/*
 * Tests PostureAnalyzer on a real face photo, using OpenCV's Haar cascades and a YuNet model read
 * from fixed system paths, and tests PresenceContextService on built test data. Calibrating on
 * copies of the photo sets the baseline. Warp makes rotated or scaled versions of the photo that
 * provoke tilt and distance issues. NewAnalyzer, Photo and Warp are internal, so
 * MonitoringPathTests reuses them.
 */
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;
using ErgoWatchPro.Vision;
using OpenCvSharp;

namespace ErgoWatchPro.Tests;

public class PostureAnalyzerTests
{
    /// <summary>
    /// Ends in a slash so each file name can be appended directly.
    /// </summary>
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
        // In OpenCV a positive angle turns counter-clockwise; the centre is the middle of the
        // image.
        using var matrix = Cv2.GetRotationMatrix2D(new Point2f(photo.Width / 2f, photo.Height / 2f), angle, scale);
        var warped = new Mat();
        // Output keeps the photo's size, so scaling up crops the edges and scaling down fills the
        // margin by repeating edge pixels.
        Cv2.WarpAffine(photo, warped, matrix, photo.Size(), InterpolationFlags.Linear, BorderTypes.Replicate);
        return warped;
    }

    [X64Fact]
    public void Photo_IsUncalibratedUntilCalibrationIsSaved_ThenJudgedAgainstThatBaseline()
    {
        using var photo = Cv2.ImRead(Photo);
        var settings = new AppSettings();
        using var analyzer = NewAnalyzer();
        // Fresh settings hold no calibration, so the analyzer stays uncalibrated, as the first
        // Analyze shows.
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
        // The saved face width must lie within 10 of the width measured on the uncalibrated frame.
        Assert.Equal(before.ObservedFaceWidth, settings.CalibrationFaceWidth, 10.0);

        // A new analyzer that loads the saved settings judges against that baseline.
        using var reloaded = NewAnalyzer();
        reloaded.LoadCalibration(settings);
        PostureAnalysis Judge(double angle, double scale)
        {
            using var frame = Warp(photo, angle, scale);
            return reloaded.Analyze(frame, settings, false, false, false);
        }

        var straight = Judge(0, 1);
        Assert.Equal(("CORRECTA", "NONE"), (straight.State, straight.PrimaryIssue));
        // Turning the image counter-clockwise raises the user's left side: a tilt to the right.
        Assert.Equal("HEAD_TILT_RIGHT", Judge(15, 1).PrimaryIssue);
        Assert.Equal("HEAD_TILT_LEFT", Judge(-15, 1).PrimaryIssue);
        // Scaling by 1.4 enlarges the face relative to the baseline and reads as too close; 0.7
        // shrinks it and reads as too far.
        var close = Judge(0, 1.4);
        Assert.Equal(("TOO_CLOSE", "DEMASIADO CERCA"), (close.PrimaryIssue, close.State));
        Assert.Equal("TOO_FAR", Judge(0, 0.7).PrimaryIssue);

        // A file from before profiles holds only Sensitivity: "High" judges by the Strict thresholds,
        // whose 7° tilt limit a 9° turn passes (Balanced allows 10°).
        settings.PostureProfile = "";
        settings.Sensitivity = "High";
        // The same 9° turn would pass under Balanced, so this result shows the empty profile fell
        // back to Sensitivity.
        Assert.Equal("HEAD_TILT_RIGHT", Judge(9, 1).PrimaryIssue);
    }

    [X64Fact]
    public void BlankFrames_GiveNoPerson_AndFailCalibration()
    {
        // A uniform grey frame gives every detector nothing to find.
        using var blank = new Mat(480, 640, MatType.CV_8UC3, new Scalar(90, 90, 90));
        var settings = new AppSettings();
        using var analyzer = NewAnalyzer();

        Assert.True(analyzer.Analyze(blank, settings, false, false, false).IsAbsent);
        // The same Mat is passed four times; none of the four yields a valid sample.
        var result = analyzer.Calibrate([blank, blank, blank, blank], settings, CancellationToken.None, null);
        Assert.False(result.Success);
        Assert.Equal(0, result.ValidSamples);
    }

    [Fact]
    public void PresenceContext_RecentInputOrAFaceLostAtTheEdgeKeepsPersonPresent()
    {
        var settings = new AppSettings { AbsenceMinimumSeconds = 8 };
        var presence = new PresenceContextService();

        // Two seconds idle counts as recent input, so an empty frame is kept present, with limited
        // state and ACTIVITY as its evidence.
        var typing = presence.Apply(TestData.Absent, TestData.Act(0, idleSeconds: 2), settings);
        Assert.True(typing.PersonDetected);
        Assert.Equal(("ACTIVITY", "LIMITADA"), (typing.PresenceEvidence, typing.State));
        // With 30 s idle there is no input evidence, and the frame is absent.
        Assert.True(presence.Apply(TestData.Absent, TestData.Act(1, idleSeconds: 30), settings).IsAbsent);

        // A face last seen at the frame's left edge stays present for a few seconds, without input.
        presence.Apply(TestData.Pose() with { FaceCenterXPercent = 5 }, TestData.Act(2, idleSeconds: 30), settings);
        Assert.Equal("CONTINUITY", presence.Apply(TestData.Absent, TestData.Act(3, idleSeconds: 30), settings).PresenceEvidence);
        // At second 10, eight seconds after the face was last seen at the edge, continuity no
        // longer holds.
        Assert.True(presence.Apply(TestData.Absent, TestData.Act(10, idleSeconds: 30), settings).IsAbsent);
    }
}
