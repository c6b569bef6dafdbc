using System.IO;
using ErgoWatchPro.Models;
using OpenCvSharp;

namespace ErgoWatchPro.Vision;

/// <summary>
/// Measures posture on webcam frames (BGR) and judges it against the calibrated baseline. The face
/// comes from YuNet when its model file exists, otherwise from the Haar cascades (frontal, alt2,
/// then profile); eyes, upper body and the shoulder line come from the cascades and edges.
/// Left and right are the user's own: in an unmirrored frame the user's left is the image's right.
/// Positive roll is a tilt to the user's left, positive yaw a turn to the left, positive pitch head
/// down, positive shoulder angle a lower left shoulder and positive neck offset a head shifted left.
/// </summary>
public sealed class PostureAnalyzer : IDisposable
{
    // Without a calibration the distance is judged against a face 22% as wide as the frame, and the
    // eye line is expected 38% down the face box.
    private const double NominalFaceShare = 0.22;
    private const double NeutralEyeLine = 38;

    private readonly CascadeClassifier _face;
    private readonly CascadeClassifier? _eyes, _openEyes, _upperBody, _profile, _faceAlt2;
    private readonly string? _yunetModel;
    private FaceDetectorYN? _yunet;
    private Size _yunetSize;
    private Rect? _trackedFace;
    private Baseline? _baseline;
    private Baseline? _pending;

    private sealed record Baseline(double FaceWidth, double FaceHeight, double CenterX, double CenterY,
        double Roll, double Pitch, double Yaw, double ShoulderAngle, double NeckOffset);

    private sealed class Measurement
    {
        public Rect? Face, RightEye, LeftEye, Body;
        public Point? ShoulderRight, ShoulderLeft;
        public double Brightness, Roll, Pitch, Yaw, ShoulderAngle, NeckOffset;
        public int Confidence, Coverage, Glasses = 50;
        public bool EyesWithoutFace;
        public int EyeCount => (RightEye is null ? 0 : 1) + (LeftEye is null ? 0 : 1);
    }

    /// <summary>
    /// Throws when the frontal face cascade can't be loaded; every other model is optional.
    /// </summary>
    public PostureAnalyzer(string faceModel, string eyeModel, string upperBodyModel, string profileFaceModel,
        string frontalFaceAlt2Model, string yunetModel, string openEyeModel)
    {
        _face = Load(faceModel) ?? throw new InvalidOperationException($"No se pudo cargar el modelo facial: {faceModel}");
        _eyes = Load(eyeModel);
        _openEyes = Load(openEyeModel);
        _upperBody = Load(upperBodyModel);
        _profile = Load(profileFaceModel);
        _faceAlt2 = Load(frontalFaceAlt2Model);
        _yunetModel = File.Exists(yunetModel) ? yunetModel : null;
    }

    /// <summary>
    /// Live frames pass (preview, false, false): the baseline judges them, fast tracking may search
    /// near the last face and the overlays are drawn on the frame when preview is on. Calibration
    /// passes (false, true, true): ignoreBaseline reports measurements as uncalibrated ones, and
    /// fullSearch scans the whole frame and leaves the tracked face alone.
    /// </summary>
    public PostureAnalysis Analyze(Mat frame, AppSettings settings, bool drawPreview, bool ignoreBaseline, bool fullSearch)
    {
        var m = Measure(frame, settings, fullSearch);
        if (!fullSearch && m.Face is not null)
            _trackedFace = m.Face;

        var analysis = Judge(m, frame.Size(), settings, ignoreBaseline ? null : _baseline);
        if (drawPreview)
            Draw(frame, m, settings);

        return analysis;
    }

    public void ResetTracking() => _trackedFace = null;

    /// <summary>
    /// The stored baseline counts only for the camera it was taken with.
    /// </summary>
    public void LoadCalibration(AppSettings s)
    {
        _baseline = s.HasPostureCalibration && s.CalibrationCameraIndex == s.CameraIndex && s.CalibrationFaceWidth > 0
            ? new Baseline(s.CalibrationFaceWidth, s.CalibrationFaceHeight, s.CalibrationFaceCenterXPercent, s.CalibrationFaceCenterYPercent,
                s.CalibrationRoll, s.CalibrationPitch, s.CalibrationYaw, s.CalibrationShoulderAngle, s.CalibrationNeckOffset)
            : null;
    }

    /// <summary>
    /// Measures every frame and takes the baseline from the medians of those with a face. It fails
    /// when fewer than half the frames, or fewer than 3, have one. Quality: up to 60 points for the
    /// share of valid frames and 40 for steadiness (spread of face size, position and roll).
    /// </summary>
    public CalibrationResult Calibrate(IReadOnlyList<Mat> frames, AppSettings settings, CancellationToken cancellationToken, Action<int, int>? progress)
    {
        var samples = new List<(Measurement M, Size Size)>();
        for (var i = 0; i < frames.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var m = Measure(frames[i], settings, true);
            if (m.Face is not null)
                samples.Add((m, frames[i].Size()));

            progress?.Invoke(i + 1, frames.Count);
        }

        if (samples.Count < Math.Max(3, (frames.Count + 1) / 2))
            return new CalibrationResult(false, 0, samples.Count, frames.Count);

        var faces = samples.Select(x => x.M.Face!.Value).ToList();
        var centersX = samples.Select(x => (x.M.Face!.Value.X + x.M.Face.Value.Width / 2.0) * 100 / x.Size.Width).ToList();
        var centersY = samples.Select(x => (x.M.Face!.Value.Y + x.M.Face.Value.Height / 2.0) * 100 / x.Size.Height).ToList();
        var withEyes = samples.Where(x => x.M.EyeCount == 2).Select(x => x.M).ToList();
        var withShoulders = samples.Where(x => x.M.ShoulderRight is not null).Select(x => x.M.ShoulderAngle).ToList();
        var withBody = samples.Where(x => x.M.Body is not null).Select(x => x.M.NeckOffset).ToList();
        Func<IEnumerable<double>, double> median = PostureStabilityFilter.Median;
        var width = median(faces.Select(f => (double)f.Width));
        _pending = new Baseline(width, median(faces.Select(f => (double)f.Height)), median(centersX), median(centersY),
            median(withEyes.Select(x => x.Roll)), median(withEyes.Select(x => x.Pitch)), median(withEyes.Select(x => x.Yaw)),
            median(withShoulders), median(withBody));

        var unsteadiness = (Spread(faces.Select(f => (double)f.Width)) / width / 0.12
            + (Spread(centersX) + Spread(centersY)) / 8
            + Spread(withEyes.Select(x => x.Roll)) / 6) / 3;
        var quality = 60.0 * samples.Count / frames.Count + 40 * Math.Clamp(1 - unsteadiness, 0, 1);
        return new CalibrationResult(true, (int)Math.Round(quality), samples.Count, frames.Count);
    }

    /// <summary>
    /// Writes the baseline of the last successful Calibrate into the settings and starts using it.
    /// </summary>
    public void SaveCalibration(AppSettings s, int qualityScore)
    {
        if (_pending is not { } b)
            return;

        s.HasPostureCalibration = true;
        s.CalibrationCameraIndex = s.CameraIndex;
        s.CalibrationFaceWidth = b.FaceWidth;
        s.CalibrationFaceHeight = b.FaceHeight;
        s.CalibrationFaceCenterXPercent = b.CenterX;
        s.CalibrationFaceCenterYPercent = b.CenterY;
        s.CalibrationRoll = b.Roll;
        s.CalibrationPitch = b.Pitch;
        s.CalibrationYaw = b.Yaw;
        s.CalibrationShoulderAngle = b.ShoulderAngle;
        s.CalibrationNeckOffset = b.NeckOffset;
        s.CalibrationQualityScore = qualityScore;
        _baseline = b;
    }

    private Measurement Measure(Mat frame, AppSettings s, bool fullSearch)
    {
        var m = new Measurement();
        using var gray = frame.CvtColor(ColorConversionCodes.BGR2GRAY);
        m.Brightness = Cv2.Mean(gray).Val0;
        // Face and body detectors work on the equalized grey image, scaled down per detection
        // profile; eyes and shoulders read the grey image as it is (equalizing loses eyes).
        using var equalized = gray.EqualizeHist();
        var limit = s.DetectionQualityProfile switch { "Eco" => 320, "Balanced" => 480, _ => 640 };
        var k = Math.Min(1.0, limit / (double)gray.Width);
        using var small = equalized.Resize(new Size(), k, k, InterpolationFlags.Area);

        (m.Face, m.Confidence) = FindFace(frame, equalized, small, k, s.EnableFastFaceTracking && !fullSearch);
        if (s.EnableAdvancedPosture || m.Face is null)
            m.Body = FindBody(small, k, m.Face);

        if (m.Face is not Rect f)
        {
            // Eyes alone count only as a level pair of like size, 1.5 to 4 eye widths apart.
            var found = m.Body is null && _eyes is not null ? _eyes.DetectMultiScale(small, 1.1, 6, HaarDetectionTypes.ScaleImage, new Size(12, 12)) : [];
            m.EyesWithoutFace = found.Any(a => found.Any(b => Math.Abs(b.Y - a.Y) < a.Height / 2
                && b.X - a.X > a.Width * 1.5 && b.X - a.X < a.Width * 4 && b.Width * 10 / a.Width is >= 7 and <= 14));
            return m;
        }

        FindEyes(gray, m, f);
        if (m.RightEye is Rect r && m.LeftEye is Rect l)
        {
            Point2d a = Center(r), b = Center(l);
            m.Roll = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
            m.Pitch = ((a.Y + b.Y) / 2 - f.Y) * 100 / f.Height - NeutralEyeLine;
            m.Yaw = ((a.X + b.X) / 2 - (f.X + f.Width / 2.0)) * 200 / f.Width;
            if (s.EnableGlassesReminder && s.EnableGlassesCameraEstimate)
                m.Glasses = GlassesScore(gray, r, l);
        }

        m.Coverage = LowerFaceCoverage(frame, f);
        if (s.EnableAdvancedPosture && s.EnableShoulderAnalysis && ShoulderLine(gray, f, s.EnableEnhancedShoulderDetection) is { } line)
        {
            (m.ShoulderRight, m.ShoulderLeft) = line;
            m.ShoulderAngle = Math.Atan2(line.Left.Y - line.Right.Y, line.Left.X - line.Right.X) * 180 / Math.PI;
        }

        if (m.Body is Rect body)
            m.NeckOffset = ((f.X + f.Width / 2.0) - (body.X + body.Width / 2.0)) * 100 / f.Width;

        return m;
    }

    /// <summary>
    /// Returns the face and the base confidence of the detector that found it.
    /// </summary>
    private (Rect?, int) FindFace(Mat frame, Mat gray, Mat small, double k, bool nearTrackedFirst)
    {
        var bounds = new Rect(0, 0, gray.Width, gray.Height);
        if (nearTrackedFirst && _trackedFace is Rect last)
        {
            var roi = Grow(last, last.Width / 2, bounds);
            using var part = new Mat(gray, roi);
            var min = last.Width * 2 / 3;
            if (Largest(_face.DetectMultiScale(part, 1.1, 4, HaarDetectionTypes.ScaleImage, new Size(min, min))) is Rect hit)
                return (new Rect(hit.X + roi.X, hit.Y + roi.Y, hit.Width, hit.Height), 72);
        }

        if (_yunetModel is not null)
        {
            // Created at the detection size, and again when that changes.
            if (_yunet is null || _yunetSize != small.Size())
            {
                _yunet?.Dispose();
                _yunetSize = small.Size();
                _yunet = FaceDetectorYN.Create(_yunetModel, string.Empty, _yunetSize, 0.8f, 0.3f, 50);
            }

            using var colour = frame.Resize(_yunetSize);
            using var found = new Mat();
            _yunet.Detect(colour, found);
            // Each row: x, y, width, height, five landmarks and the score; the widest face wins.
            if (found.Rows > 0)
            {
                var i = Enumerable.Range(0, found.Rows).MaxBy(row => found.At<float>(row, 2));
                var face = new Rect((int)found.At<float>(i, 0), (int)found.At<float>(i, 1), (int)found.At<float>(i, 2), (int)found.At<float>(i, 3));
                return (Unscale(face, k).Intersect(bounds), (int)Math.Round(found.At<float>(i, 14) * 100));
            }
        }

        var minSize = Math.Max(20, (int)(small.Width * 0.07));
        foreach (var (cascade, confidence) in new (CascadeClassifier?, int)[] { (_face, 72), (_faceAlt2, 68), (_profile, 52) })
        {
            if (cascade is null)
                continue;

            var hit = Largest(cascade.DetectMultiScale(small, 1.1, 5, HaarDetectionTypes.ScaleImage, new Size(minSize, minSize)));
            if (hit is null && cascade == _profile)
            {
                // The profile cascade knows one side only: the other is found on the mirrored image.
                using var flipped = small.Flip(FlipMode.Y);
                if (Largest(cascade.DetectMultiScale(flipped, 1.1, 5, HaarDetectionTypes.ScaleImage, new Size(minSize, minSize))) is Rect f)
                    hit = new Rect(small.Width - f.X - f.Width, f.Y, f.Width, f.Height);
            }

            if (hit is Rect face)
                return (Unscale(face, k).Intersect(bounds), confidence);
        }

        return (null, 0);
    }

    /// <summary>
    /// The upper body that holds the face centre, or without a face the largest one.
    /// </summary>
    private Rect? FindBody(Mat small, double k, Rect? face)
    {
        if (_upperBody is null)
            return null;

        var bodies = _upperBody.DetectMultiScale(small, 1.1, 3, HaarDetectionTypes.ScaleImage, new Size(small.Width / 4, small.Width / 4))
            .Select(b => Unscale(b, k));
        if (face is Rect f)
        {
            var centre = new Point(f.X + f.Width / 2, f.Y + f.Height / 2);
            bodies = bodies.Where(b => b.Contains(centre));
        }

        return Largest(bodies.ToArray());
    }

    /// <summary>
    /// Searches the eye band of the face, upscaled to 300 px wide, with the eyeglasses-tolerant
    /// cascade and then the open-eye one. The eye on the image's left half is the user's right eye.
    /// </summary>
    private void FindEyes(Mat gray, Measurement m, Rect f)
    {
        var band = new Rect(f.X, f.Y + f.Height * 18 / 100, f.Width, Math.Max(1, f.Height * 40 / 100));
        var k = 300.0 / f.Width;
        using var part = new Mat(gray, band);
        using var big = part.Resize(new Size(), k, k);
        foreach (var cascade in new[] { _eyes, _openEyes })
        {
            if (cascade is null || m.EyeCount == 2)
                continue;

            foreach (var e in cascade.DetectMultiScale(big, 1.1, 3, HaarDetectionTypes.ScaleImage, new Size(24, 24), new Size(140, 140)).OrderByDescending(e => e.Width))
            {
                var eye = new Rect(band.X + (int)(e.X / k), band.Y + (int)(e.Y / k), (int)(e.Width / k), (int)(e.Height / k));
                var x = e.X + e.Width / 2;
                if (x is > 30 and < 140)
                    m.RightEye ??= eye;
                else if (x is > 160 and < 270)
                    m.LeftEye ??= eye;
            }
        }
    }

    /// <summary>
    /// Finds each shoulder as the median row of the strongest vertical edge in columns beside the
    /// neck, below the chin. Enhanced detection adds local contrast and reads every column.
    /// </summary>
    private static (Point Right, Point Left)? ShoulderLine(Mat gray, Rect f, bool enhanced)
    {
        var top = f.Bottom;
        var bottom = Math.Min(gray.Rows, f.Bottom + f.Height * 3 / 2);
        if (bottom - top < f.Height / 3)
            return null;

        var centre = f.X + f.Width / 2;
        Point? Side(int x0, int x1)
        {
            x0 = Math.Max(0, x0);
            x1 = Math.Min(gray.Cols, x1);
            if (x1 - x0 < f.Width / 4)
                return null;

            using var region = new Mat(gray, new Rect(x0, top, x1 - x0, bottom - top));
            using var work = region.GaussianBlur(new Size(5, 5), 0);
            if (enhanced)
            {
                using var clahe = Cv2.CreateCLAHE(2.0, new Size(4, 4));
                clahe.Apply(work, work);
            }

            using var gradient = work.Sobel(MatType.CV_16S, 0, 1);
            using var edges = gradient.ConvertScaleAbs();
            var step = enhanced ? 1 : 3;
            var rows = new List<int>();
            for (var x = 0; x < edges.Cols; x += step)
            {
                using var column = edges.Col(x);
                column.MinMaxLoc(out _, out double max, out _, out Point at);
                if (max >= 40)
                    rows.Add(at.Y);
            }

            return rows.Count * step * 2 < edges.Cols ? null : new Point((x0 + x1) / 2, top + (int)PostureStabilityFilter.Median(rows.Select(y => (double)y)));
        }

        return Side(centre - f.Width * 6 / 5, centre - f.Width * 9 / 20) is Point right
            && Side(centre + f.Width * 9 / 20, centre + f.Width * 6 / 5) is Point left
            ? (right, left)
            : null;
    }

    /// <summary>
    /// Compares skin-coloured pixels of the mouth and chin with the forehead's: 100 means the lower
    /// face shows no skin, 0 as much as the forehead. A forehead with little skin gives 72 (unsure).
    /// </summary>
    private static int LowerFaceCoverage(Mat frame, Rect f)
    {
        using var part = new Mat(frame, f);
        using var ycrcb = part.CvtColor(ColorConversionCodes.BGR2YCrCb);
        using var skin = new Mat();
        Cv2.InRange(ycrcb, new Scalar(0, 135, 85), new Scalar(255, 180, 135), skin);
        double Share(double from, double to)
        {
            using var band = new Mat(skin, new Rect(f.Width / 4, (int)(f.Height * from), Math.Max(1, f.Width / 2), Math.Max(1, (int)(f.Height * (to - from)))));
            return Cv2.CountNonZero(band) / (double)band.Total();
        }

        var forehead = Share(0.08, 0.3);
        return forehead < 0.25 ? 72 : (int)Math.Round(Math.Clamp(1 - Share(0.65, 0.95) / forehead, 0, 1) * 100);
    }

    /// <summary>
    /// Looks for a glasses bridge: a sharp horizontal edge across the nose bridge between the eyes,
    /// from a little above the eye line down to it. Skin shading stays near a mean vertical gradient
    /// of 50 (score 20); a frame's bar reaches 150 and more (score 90).
    /// </summary>
    private static int GlassesScore(Mat gray, Rect rightEye, Rect leftEye)
    {
        Point2d a = Center(rightEye), b = Center(leftEye);
        var half = (int)((b.X - a.X) * 0.15);
        var height = (rightEye.Height + leftEye.Height) / 2;
        var region = new Rect((int)((a.X + b.X) / 2) - half, (int)((a.Y + b.Y) / 2 - height * 0.6), 2 * half, (int)(height * 0.8));
        if (half < 3 || region.Y < 0)
            return 50;

        using var bridge = new Mat(gray, region);
        using var smooth = bridge.GaussianBlur(new Size(3, 3), 0);
        using var gradient = smooth.Sobel(MatType.CV_16S, 0, 1);
        using var edges = gradient.ConvertScaleAbs();
        using var rows = edges.Reduce(ReduceDimension.Column, ReduceTypes.Avg, MatType.CV_32F);
        rows.MinMaxLoc(out double _, out double strongest);
        return (int)Math.Round(20 + 70 * Math.Clamp((strongest - 50) / 100, 0, 1));
    }

    private static PostureAnalysis Judge(Measurement m, Size size, AppSettings s, Baseline? b)
    {
        var glassesOn = s.EnableGlassesReminder && s.EnableGlassesCameraEstimate;
        if (m.Face is not Rect f)
        {
            var evidence = m.Body is not null ? "BODY" : m.EyesWithoutFace ? "EYES" : "NONE";
            var person = evidence != "NONE";
            return new PostureAnalysis(false, false, m.Body is not null, false, 0, 0, 0, 0, 0, 0, m.Brightness, 0, "NO_FACE",
                person ? "LIMITADA" : "SIN PRESENCIA", person ? "Persona detectada sin rostro medible" : "No se detecta presencia",
                0, 0, "NO_FACE")
            {
                PersonDetected = person,
                PresenceEvidence = evidence,
                PresenceConfidence = evidence == "BODY" ? 55 : person ? 45 : 0,
                GlassesEstimate = glassesOn ? "NO_FACE" : "DISABLED"
            };
        }

        var eyes = m.EyeCount == 2;
        var centreY = f.Y + f.Height / 2.0;
        // Head down also shows as the face dropping in the frame: half its shift in face heights.
        var drop = b is null ? 0 : (centreY - b.CenterY * size.Height / 100) * 50 / Math.Max(1, b.FaceHeight);
        var roll = eyes ? m.Roll - (b?.Roll ?? 0) : 0;
        var pitch = (eyes ? m.Pitch - (b?.Pitch ?? 0) : 0) + drop;
        var yaw = eyes ? m.Yaw - (b?.Yaw ?? 0) : 0;
        var scale = f.Width * 100.0 / (b?.FaceWidth ?? size.Width * NominalFaceShare);
        var shoulder = m.ShoulderRight is null ? 0 : m.ShoulderAngle - (b?.ShoulderAngle ?? 0);
        var neck = m.Body is null ? 0 : m.NeckOffset - (b?.NeckOffset ?? 0);
        var atEdge = f.X <= 1 || f.Y <= 1 || f.Right >= size.Width - 1 || f.Bottom >= size.Height - 1;
        var confidence = Math.Clamp(m.Confidence + (eyes ? 18 : m.EyeCount == 1 ? 8 : -5)
            - (m.Brightness is < 35 or > 235 ? 15 : 0) - (atEdge ? 10 : 0), 0, 100);

        string issue = "NONE", state, detail;
        var score = 0;
        if (b is not null)
        {
            // Thresholds per profile: tilt degrees, pitch %, yaw %, too close %, too far %,
            // shoulder degrees, neck offset %.
            var (tilt, down, turn, near, far, level, offset) = NormalizeProfile(s.PostureProfile, s.Sensitivity) switch
            {
                "Relaxed" => (14.0, 22.0, 22.0, 130.0, 70.0, 9.0, 18.0),
                "Strict" => (7.0, 11.0, 11.0, 115.0, 85.0, 4.0, 9.0),
                _ => (10.0, 16.0, 16.0, 122.0, 78.0, 6.0, 13.0)
            };
            // Each check gives its issue and its deviation over the threshold (1 = at the limit).
            var face = new List<(string Issue, double Ratio)>();
            var body = new List<(string Issue, double Ratio)>();
            if (eyes && s.EnableHeadTilt) face.Add((roll > 0 ? "HEAD_TILT_LEFT" : "HEAD_TILT_RIGHT", Math.Abs(roll) / tilt));
            if (eyes && s.EnableHeadPitch) face.Add((pitch > 0 ? "HEAD_DOWN" : "HEAD_UP", Math.Abs(pitch) / down));
            if (eyes && s.EnableHeadYaw) face.Add((yaw > 0 ? "HEAD_LEFT" : "HEAD_RIGHT", Math.Abs(yaw) / turn));
            if (s.EnableDistancePosture) face.Add(scale > 100 ? ("TOO_CLOSE", (scale - 100) / (near - 100)) : ("TOO_FAR", (100 - scale) / (100 - far)));
            if (s.EnableAdvancedPosture && s.EnableShoulderAnalysis && m.ShoulderRight is not null)
                body.Add((shoulder > 0 ? "SHOULDERS_RIGHT_HIGH" : "SHOULDERS_LEFT_HIGH", Math.Abs(shoulder) / level));
            if (s.EnableAdvancedPosture && s.EnableNeckOffsetAnalysis && m.Body is not null)
                body.Add((neck > 0 ? "NECK_LEFT" : "NECK_RIGHT", Math.Abs(neck) / offset));

            // The face checks are the surer measurements: a body issue leads only when none fails.
            var all = face.Concat(body).ToList();
            var worst = all.Count == 0 ? 0 : all.Max(x => x.Ratio);
            var primary = face.Where(x => x.Ratio >= 1).OrderByDescending(x => x.Ratio)
                .Concat(body.Where(x => x.Ratio >= 1).OrderByDescending(x => x.Ratio)).FirstOrDefault();
            issue = primary.Issue ?? "NONE";
            score = (int)Math.Round(Math.Clamp(100 - all.Sum(x => Math.Clamp((x.Ratio - 0.5) * 30, 0, 40)), 0, 100));
            state = issue == "NONE" ? "CORRECTA" : issue == "TOO_CLOSE" ? "DEMASIADO CERCA" : worst < 1.5 ? "MEJORABLE" : "REVISAR POSTURA";
            detail = IssueText(issue);
        }
        else
        {
            state = "SIN CALIBRAR";
            issue = "NOT_CALIBRATED";
            detail = "Rostro detectado; falta calibrar la postura";
        }

        if (confidence < s.MinimumPostureConfidence)
        {
            issue = "LOW_CONFIDENCE";
            state = "LIMITADA";
            detail = "Detección limitada: mejora la luz o el encuadre";
        }

        var glasses = !glassesOn ? "DISABLED" : !eyes ? "UNCERTAIN" : m.Glasses >= 65 ? "PROBABLE_GLASSES" : m.Glasses <= 38 ? "PROBABLE_NO_GLASSES" : "UNCERTAIN";
        return new PostureAnalysis(true, eyes, m.Body is not null, m.ShoulderRight is not null, roll, pitch, yaw, scale, shoulder, neck,
            m.Brightness, confidence, issue, state, detail, score, m.Coverage,
            m.Coverage >= 80 ? "PROBABLE_COVER" : m.Coverage <= 64 ? "NO_COVER" : "UNCERTAIN")
        {
            PersonDetected = true,
            EyeCount = m.EyeCount,
            // The flags name image sides, as VisualHealthMonitor reads them: the user's right eye is on the image's left.
            LeftEyeDetected = m.RightEye is not null,
            RightEyeDetected = m.LeftEye is not null,
            EyeReliability = m.EyeCount == 1 ? "CONDITIONAL" : !eyes ? "UNRELIABLE" : EyesAgree(m.RightEye!.Value, m.LeftEye!.Value, f) ? "HIGH" : "MEDIUM",
            FaceCenterXPercent = (f.X + f.Width / 2.0) * 100 / size.Width,
            FaceCenterYPercent = centreY * 100 / size.Height,
            ObservedFaceWidth = f.Width,
            ObservedFaceHeight = f.Height,
            PresenceEvidence = "FACE",
            PresenceConfidence = confidence,
            GlassesEstimate = glasses,
            GlassesScore = glassesOn && eyes ? m.Glasses : 50
        };
    }

    /// <summary>
    /// The posture profile that the thresholds and the Options combo follow. Older settings may hold
    /// only Sensitivity: a recognised profile wins; otherwise "Low" becomes Relaxed, "High" becomes
    /// Strict, and anything else, including "Normal" or empty, becomes Balanced.
    /// </summary>
    internal static string NormalizeProfile(string profile, string legacySensitivity)
    {
        if (profile is "Relaxed" or "Balanced" or "Strict")
            return profile;

        return legacySensitivity switch
        {
            "Low" => "Relaxed",
            "High" => "Strict",
            _ => "Balanced"
        };
    }

    /// <summary>
    /// Two eyes of like size, 25% to 65% of the face width apart.
    /// </summary>
    private static bool EyesAgree(Rect right, Rect left, Rect face)
    {
        var gap = (Center(left).X - Center(right).X) / face.Width;
        var sizes = left.Width / (double)right.Width;
        return gap is >= 0.25 and <= 0.65 && sizes is >= 0.7 and <= 1.4;
    }

    private static string IssueText(string issue) => issue switch
    {
        "HEAD_TILT_LEFT" => "Cabeza inclinada a la izquierda",
        "HEAD_TILT_RIGHT" => "Cabeza inclinada a la derecha",
        "HEAD_DOWN" => "Cabeza baja",
        "HEAD_UP" => "Cabeza alta",
        "HEAD_LEFT" => "Giro a la izquierda",
        "HEAD_RIGHT" => "Giro a la derecha",
        "TOO_CLOSE" => "Demasiado cerca de la pantalla",
        "TOO_FAR" => "Demasiado lejos de la pantalla",
        "SHOULDERS_LEFT_HIGH" => "Hombro izquierdo elevado",
        "SHOULDERS_RIGHT_HIGH" => "Hombro derecho elevado",
        "NECK_LEFT" => "Cabeza/cuello desplazado a la izquierda",
        "NECK_RIGHT" => "Cabeza/cuello desplazado a la derecha",
        _ => "Postura correcta"
    };

    /// <summary>
    /// Draws on the frame itself, so text would come out mirrored in a mirrored preview: shapes only.
    /// The guide template sits where the calibrated face was (or centred), in the guide's opacity.
    /// </summary>
    private void Draw(Mat frame, Measurement m, AppSettings s)
    {
        if (s.ShowCalibrationGuideOverlay)
        {
            var headWidth = (_baseline?.FaceWidth ?? frame.Width * NominalFaceShare) * s.GuideTemplateScalePercent / 100;
            var headHeight = (_baseline?.FaceHeight ?? frame.Width * NominalFaceShare) * s.GuideTemplateScalePercent / 100;
            var centre = new Point((_baseline?.CenterX ?? 50) * frame.Width / 100, (_baseline?.CenterY ?? 40) * frame.Height / 100);
            var shoulderY = centre.Y + (int)(headHeight * 0.75);
            var half = (int)(headWidth * 1.3 * s.GuideShoulderWidthPercent / 100);
            var neck = (int)(headWidth * 0.45);
            using var layer = frame.Clone();
            var colour = new Scalar(214, 180, 120);
            Cv2.Ellipse(layer, centre, new Size(headWidth / 2, headHeight * 0.6), 0, 0, 360, colour, 2);
            Cv2.Polylines(layer, new[] { new[]
            {
                new Point(centre.X - half, shoulderY + (int)(headHeight * 0.35)), new Point(centre.X - neck, shoulderY),
                new Point(centre.X + neck, shoulderY), new Point(centre.X + half, shoulderY + (int)(headHeight * 0.35))
            } }, false, colour, 2);
            var opacity = Math.Clamp(s.GuideOverlayOpacityPercent, 0, 100) / 100.0;
            Cv2.AddWeighted(layer, opacity, frame, 1 - opacity, 0, frame);
        }

        if (!s.ShowPostureOverlay)
            return;

        var green = new Scalar(112, 190, 67);
        if (m.Face is Rect f) Cv2.Rectangle(frame, f, green, 2);
        if (m.RightEye is Rect r && m.LeftEye is Rect l) Cv2.Line(frame, Center(r).ToPoint(), Center(l).ToPoint(), green, 2);
        if (m.ShoulderRight is Point a && m.ShoulderLeft is Point b) Cv2.Line(frame, a, b, new Scalar(220, 150, 60), 2);
    }

    private static CascadeClassifier? Load(string path)
    {
        if (!File.Exists(path))
            return null;

        var cascade = new CascadeClassifier(path);
        if (!cascade.Empty())
            return cascade;

        cascade.Dispose();
        return null;
    }

    private static Point2d Center(Rect r) => new(r.X + r.Width / 2.0, r.Y + r.Height / 2.0);

    private static Rect? Largest(Rect[] rects) => rects.Length == 0 ? null : rects.MaxBy(r => r.Width);

    private static Rect Unscale(Rect r, double k) => new((int)(r.X / k), (int)(r.Y / k), (int)(r.Width / k), (int)(r.Height / k));

    private static Rect Grow(Rect r, int by, Rect bounds) => new Rect(r.X - by, r.Y - by, r.Width + 2 * by, r.Height + 2 * by).Intersect(bounds);

    private static double Spread(IEnumerable<double> values)
    {
        var list = values.ToList();
        if (list.Count < 2)
            return 0;

        var mean = list.Average();
        return Math.Sqrt(list.Sum(x => (x - mean) * (x - mean)) / list.Count);
    }

    public void Dispose()
    {
        _face.Dispose();
        _eyes?.Dispose();
        _openEyes?.Dispose();
        _upperBody?.Dispose();
        _profile?.Dispose();
        _faceAlt2?.Dispose();
        _yunet?.Dispose();
    }
}
