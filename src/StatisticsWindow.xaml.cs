/*
 * Shows one day's monitoring statistics and a seven-day view, all read from a
 * DailyStatisticsService. RefreshData runs when the window loads and again after the calendar
 * dialog closes. It fills the text fields, builds the trace grid, caches the recent days in
 * _recentDays, works out the summary insights and redraws the trend chart. DrawWeeklyTrend reads
 * only that cache and also runs on every canvas resize, so it can draw no days until RefreshData
 * has filled it. Translation helpers turn internal state keys into localized text and fall back to
 * the raw key, and the export buttons write today's data to a path picked in a save dialog.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ErgoWatchPro.Services;
using ErgoWatchPro.Statistics;
using Microsoft.Win32;

namespace ErgoWatchPro
{
    public partial class StatisticsWindow : Window
    {
        /// <summary>
        /// Source of every figure shown; it is also handed to the calendar window so that window
        /// reads the same data.
        /// </summary>
        private readonly DailyStatisticsService _statistics;
        /// <summary>
        /// Starts empty rather than null, so a resize-triggered DrawWeeklyTrend before the first
        /// refresh draws only the guide lines.
        /// </summary>
        private IReadOnlyList<DailyStatistics> _recentDays = System.Array.Empty<DailyStatistics>();
        public StatisticsWindow(DailyStatisticsService statistics)
        {
            InitializeComponent();
            _statistics = statistics;
            // Loading waits for Loaded, when layout has run, so the chart drawn at the end of
            // RefreshData sees a real canvas size instead of skipping on a zero width.
            Loaded += (_, _) => RefreshData();
        }
        private void RefreshData()
        {
            var today = _statistics.GetToday();
            TodayDateText.Text = today.Date.ToString("d");
            MonitoringValue.Text = FormatDuration(today.MonitoringTime);
            GoodPostureValue.Text = $"{today.PostureGoodPercent:0}%";
            // With zero posture samples the average is meaningless, so "--" replaces a score; the
            // same rule is used for visual load and in the recent-days rows.
            ScoreValue.Text = today.PostureSamples > 0 ? $"{today.AveragePostureScore}/100" : "--";
            AnalysisCoverageValue.Text = $"{today.AnalysisCoveragePercent:0}%";
            LimitedShareValue.Text = $"{today.LimitedDetectionPercent:0}%";
            BreaksValue.Text = today.BreaksDetected.ToString("N0");
            KeysDetailValue.Text = today.Keystrokes.ToString("N0");
            MouseDetailValue.Text = FormatDistance(today.MouseMeters);
            ClicksValue.Text = today.MouseClicks.ToString("N0");
            ScrollValue.Text = today.ScrollSteps.ToString("N0");
            BlinksValue.Text = today.BlinksDetected.ToString("N0");
            MaxContinuousValue.Text = FormatDuration(today.MaxContinuousWork);
            // Low-light and limited-detection totals are stored as plain seconds and converted
            // here so they share the duration format.
            LowLightValue.Text = FormatDuration(System.TimeSpan.FromSeconds(today.LowLightSeconds));
            LimitedDetectionValue.Text = FormatDuration(System.TimeSpan.FromSeconds(today.LimitedDetectionSeconds));
            VisualLoadValue.Text = today.VisualLoadSamples > 0 ? $"{today.AverageVisualLoadScore}/100" : "--";
            DriftEventsValue.Text = today.PostureDriftEvents.ToString("N0");
            // The percentage is taken from the statistics object, not computed here; e.g. 3
            // effective of 4 opportunities at 75 shows "3/4 · 75%", and no opportunities shows
            // "--".
            CorrectionsValue.Text = today.CorrectionOpportunities > 0
                ? $"{today.EffectiveCorrections}/{today.CorrectionOpportunities} · {today.CorrectionEffectivenessPercent}%"
                : "--";
            AbsencesValue.Text = today.AbsenceEvents.ToString("N0");
            FlexionsValue.Text = today.MarkedFlexionEvents.ToString("N0");
            PosturalMovementsValue.Text = today.PosturalMovementEvents.ToString("N0");
            PopulatePostureTrace(today);
            // Must be fetched before UpdateSummaryInsights and DrawWeeklyTrend, which both read
            // _recentDays; moving this later would make them use the previous refresh's days.
            _recentDays = _statistics.GetRecentDays(7);
            UpdateSummaryInsights(today);
            var culture = CultureInfo.CurrentCulture;
            // Each date cell joins the culture's abbreviated weekday with its short date, so the
            // text follows the current UI culture.
            RecentGrid.ItemsSource = _recentDays.Select(x => new RecentDayRow(
                x.Date.ToString("ddd", culture) + " " + x.Date.ToString("d", culture),
                FormatDuration(x.MonitoringTime),
                x.PostureSamples > 0 ? $"{x.AveragePostureScore}/100" : "--",
                x.Keystrokes.ToString("N0"),
                x.BreaksDetected.ToString("N0")
            )).ToList();
            DrawWeeklyTrend();
        }
        /// <summary>
        /// Fills the three summary tiles: the issue with the most total time, the issue with the
        /// longest single episode, and the score change between the last two scored days.
        /// </summary>
        private void UpdateSummaryInsights(DailyStatistics today)
        {
            // Entries under half a second are ignored, the same cut-off the trace grid uses, so
            // the tile never names an issue the grid hides.
            var topIssue = today.PostureIssueTrace
                .Where(x => x.Value.TotalSeconds >= 0.5)
                .OrderByDescending(x => x.Value.TotalSeconds)
                .FirstOrDefault();
            // When nothing passes the filter, FirstOrDefault gives the default pair, whose Key is
            // null, and the tile shows "--".
            SummaryTopIssueValue.Text = topIssue.Key == null
                ? "--"
                : $"{TranslateTraceIssue(topIssue.Key)} · {FormatDuration(System.TimeSpan.FromSeconds(topIssue.Value.TotalSeconds))}";

            var longestIssue = today.PostureIssueTrace
                .Where(x => x.Value.LongestEpisodeSeconds >= 0.5)
                .OrderByDescending(x => x.Value.LongestEpisodeSeconds)
                .FirstOrDefault();
            SummaryLongestIssueValue.Text = longestIssue.Key == null
                ? "--"
                : $"{TranslateTraceIssue(longestIssue.Key)} · {FormatDuration(System.TimeSpan.FromSeconds(longestIssue.Value.LongestEpisodeSeconds))}";

            // Only days with posture samples count, so the two days compared may not be
            // consecutive calendar days when a day in between had no scoring.
            var scoredDays = _recentDays
                .Where(x => x.PostureSamples > 0)
                .OrderBy(x => x.Date)
                .ToList();
            // With fewer than two scored days there is no trend; the foreground is left as it was
            // on this path.
            if (scoredDays.Count < 2)
            {
                SummaryTrendValue.Text = "--";
                return;
            }

            var currentScore = scoredDays[scoredDays.Count - 1].AveragePostureScore;
            var previousScore = scoredDays[scoredDays.Count - 2].AveragePostureScore;
            // Example: previous 78, current 84 gives delta 6 and "↑ 6"; the reverse gives "↓ 6";
            // equal scores give "= 0".
            var delta = currentScore - previousScore;
            SummaryTrendValue.Text = delta > 0 ? $"↑ {delta}" : delta < 0 ? $"↓ {System.Math.Abs(delta)}" : "= 0";
            // Green for improvement, red for decline, secondary text colour for no change, each
            // taken from the theme when the resource exists.
            SummaryTrendValue.Foreground = delta > 0
                ? ThemeBrush("GoodBrush", Color.FromRgb(46, 150, 86))
                : delta < 0
                    ? ThemeBrush("DangerBrush", Color.FromRgb(200, 70, 70))
                    : ThemeBrush("TextSecondaryBrush", Color.FromRgb(110, 106, 122));
        }

        /// <summary>
        /// Builds one list from six sources in a fixed category order: posture states, issues,
        /// detection, eyes, face cover, glasses. Within each category the longest duration comes
        /// first, and anything under half a second is dropped. Only issue rows carry episodes,
        /// longest episode and confidence; the other rows show "--" in those columns.
        /// </summary>
        private void PopulatePostureTrace(DailyStatistics today)
        {
            var rows = new List<TraceRow>();
            foreach (var item in today.PostureStateSeconds.OrderByDescending(x => x.Value))
            {
                // Sub-half-second totals are treated as noise and left out of the grid.
                if (item.Value < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryState"),
                    TranslateTraceState(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(item.Value)),
                    FormatPercent(item.Value, today.MonitoringSeconds),
                    "--",
                    "--",
                    "--"));
            }
            // Sorting and the cut-off both use the issue's total seconds, not its longest episode.
            foreach (var item in today.PostureIssueTrace.OrderByDescending(x => x.Value.TotalSeconds))
            {
                var trace = item.Value;
                if (trace.TotalSeconds < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryIssue"),
                    TranslateTraceIssue(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(trace.TotalSeconds)),
                    FormatPercent(trace.TotalSeconds, today.MonitoringSeconds),
                    trace.Episodes.ToString("N0"),
                    FormatDuration(System.TimeSpan.FromSeconds(trace.LongestEpisodeSeconds)),
                    trace.AverageConfidence > 0 ? $"{trace.AverageConfidence}%" : "--"));
            }
            foreach (var item in today.DetectionTraceSeconds.OrderByDescending(x => x.Value))
            {
                if (item.Value < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryDetection"),
                    TranslateDetectionTrace(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(item.Value)),
                    FormatPercent(item.Value, today.MonitoringSeconds),
                    "--",
                    "--",
                    "--"));
            }
            // The open state is left out, so eye rows list only closed or unreliable readings.
            foreach (var item in today.EyeStateSeconds.Where(x => x.Key != "OPEN").OrderByDescending(x => x.Value))
            {
                if (item.Value < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryEyes"),
                    TranslateEyeTrace(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(item.Value)),
                    FormatPercent(item.Value, today.MonitoringSeconds),
                    "--",
                    "--",
                    "--"));
            }
            // States that mean no face, no person or a disabled feature are skipped, leaving only
            // actual cover assessments.
            foreach (var item in today.FaceCoverStateSeconds.Where(x => x.Key is not "NO_FACE" and not "NO_PERSON" and not "DISABLED").OrderByDescending(x => x.Value))
            {
                if (item.Value < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryFaceCover"),
                    TranslateFaceCoverTrace(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(item.Value)),
                    FormatPercent(item.Value, today.MonitoringSeconds),
                    "--",
                    "--",
                    "--"));
            }
            // Disabled and no-person states are skipped, so only glasses assessments are listed.
            foreach (var item in today.GlassesStateSeconds.Where(x => x.Key is not "DISABLED" and not "NO_PERSON").OrderByDescending(x => x.Value))
            {
                if (item.Value < 0.5) continue;
                rows.Add(new TraceRow(
                    LocalizationService.T("TraceCategoryGlasses"),
                    TranslateGlassesTrace(item.Key),
                    FormatDuration(System.TimeSpan.FromSeconds(item.Value)),
                    FormatPercent(item.Value, today.MonitoringSeconds),
                    "--",
                    "--",
                    "--"));
            }
            PostureTraceGrid.ItemsSource = rows;
        }

        /// <summary>
        /// Share of monitored time with one decimal; e.g. 900 s of 3600 s gives "25.0%". Zero
        /// monitoring time returns "0%" instead of dividing by zero.
        /// </summary>
        private static string FormatPercent(double seconds, double monitoringSeconds)
            => monitoringSeconds > 0 ? $"{seconds * 100 / monitoringSeconds:0.0}%" : "0%";

        /// <summary>
        /// Maps the stored state names to localized labels; any unlisted state is shown as its raw
        /// key.
        /// </summary>
        private static string TranslateTraceState(string state)
            => state switch
            {
                "CORRECTA" => LocalizationService.T("StateCorrect"),
                "MEJORABLE" => LocalizationService.T("StateImprove"),
                "REVISAR POSTURA" => LocalizationService.T("StateReview"),
                "DEMASIADO CERCA" => LocalizationService.T("StateTooClose"),
                "SIN PRESENCIA" => LocalizationService.T("StateNoPresence"),
                "COMPROBANDO PRESENCIA" => LocalizationService.T("PresenceChecking"),
                "LIMITADA" => LocalizationService.T("StateLimited"),
                "SIN CALIBRAR" => LocalizationService.T("StateNotCalibrated"),
                _ => state
            };

        /// <summary>
        /// Arms match whole keys, so HEAD_TILT and HEAD_TILT_LEFT never collide; unknown issues
        /// pass through unchanged.
        /// </summary>
        private static string TranslateTraceIssue(string issue)
            => issue switch
            {
                "HEAD_TILT_LEFT" => LocalizationService.T("TraceHeadTiltLeft"),
                "HEAD_TILT_RIGHT" => LocalizationService.T("TraceHeadTiltRight"),
                "HEAD_TILT" => LocalizationService.T("TraceHeadTilt"),
                "HEAD_DOWN" => LocalizationService.T("TraceHeadDown"),
                "HEAD_UP" => LocalizationService.T("TraceHeadUp"),
                "HEAD_LEFT" => LocalizationService.T("TraceHeadLeft"),
                "HEAD_RIGHT" => LocalizationService.T("TraceHeadRight"),
                "TOO_CLOSE" => LocalizationService.T("TraceTooClose"),
                "TOO_FAR" => LocalizationService.T("TraceTooFar"),
                "SHOULDERS_LEFT_HIGH" => LocalizationService.T("TraceShoulderLeftHigh"),
                "SHOULDERS_RIGHT_HIGH" => LocalizationService.T("TraceShoulderRightHigh"),
                "SHOULDERS" => LocalizationService.T("TraceShouldersUneven"),
                "NECK_LEFT" => LocalizationService.T("TraceNeckLeft"),
                "NECK_RIGHT" => LocalizationService.T("TraceNeckRight"),
                _ => issue
            };

        /// <summary>
        /// Exact keys are tested first, so PARTIAL_FACE gets its own label and never reaches the
        /// generic partial branch.
        /// </summary>
        private static string TranslateDetectionTrace(string key)
        {
            if (key == "FULL") return LocalizationService.T("TraceDetectionFull");
            if (key == "CHECKING_PRESENCE") return LocalizationService.T("TraceCheckingPresence");
            if (key == "NO_PRESENCE") return LocalizationService.T("StateNoPresence");
            if (key == "NO_FACE") return LocalizationService.T("TraceNoFace");
            if (key == "PRESENT_BODY") return LocalizationService.T("TracePresentBody");
            if (key == "PRESENT_EYES") return LocalizationService.T("TracePresentEyes");
            if (key == "PRESENT_ACTIVITY") return LocalizationService.T("TracePresentActivity");
            if (key == "PRESENT_CONTINUITY") return LocalizationService.T("TracePresentContinuity");
            if (key == "PARTIAL_FACE") return LocalizationService.T("TraceFaceUnavailable");
            // The prefix test ignores case, and Substring(8) drops the eight characters of
            // "PARTIAL_". Example: "PARTIAL_EYES_SHOULDERS" splits into EYES and SHOULDERS and
            // becomes the partial label, a colon, then the two missing-part labels joined by a
            // comma. Unrecognized parts appear as written.
            if (key.StartsWith("PARTIAL_", System.StringComparison.OrdinalIgnoreCase))
            {
                var missing = key.Substring(8).Split('_', System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x switch
                    {
                        "EYES" => LocalizationService.T("TraceMissingEyes"),
                        "BODY" => LocalizationService.T("TraceMissingBody"),
                        "SHOULDERS" => LocalizationService.T("TraceMissingShoulders"),
                        _ => x
                    });
                return LocalizationService.T("TraceDetectionPartial") + ": " + string.Join(", ", missing);
            }
            return key;
        }

        /// <summary>
        /// Unlisted eye keys are shown raw.
        /// </summary>
        private static string TranslateEyeTrace(string key)
            => key switch
            {
                "LEFT_EYE_CLOSED" => LocalizationService.T("TraceEyesLeftClosed"),
                "RIGHT_EYE_CLOSED" => LocalizationService.T("TraceEyesRightClosed"),
                "LEFT_EYE_CLOSED_LONG" => LocalizationService.T("TraceEyesLeftClosedLong"),
                "RIGHT_EYE_CLOSED_LONG" => LocalizationService.T("TraceEyesRightClosedLong"),
                "CLOSED_ESTIMATE" => LocalizationService.T("TraceEyesClosedEstimate"),
                "CLOSED_LONG" => LocalizationService.T("TraceEyesClosedLong"),
                "UNRELIABLE" => LocalizationService.T("TraceEyesUnreliable"),
                "NO_FACE" => LocalizationService.T("TraceNoFace"),
                _ => key
            };

        /// <summary>
        /// Unlisted face-cover keys are shown raw.
        /// </summary>
        private static string TranslateFaceCoverTrace(string key) => key switch
        {
            "PROBABLE_COVER" => LocalizationService.T("TraceFaceCoverProbable"),
            "NO_COVER" => LocalizationService.T("MaskNotDetected"),
            "UNCERTAIN" => LocalizationService.T("TraceFaceCoverUncertain"),
            _ => key
        };

        /// <summary>
        /// Unlisted glasses keys are shown raw.
        /// </summary>
        private static string TranslateGlassesTrace(string key) => key switch
        {
            "PROBABLE_GLASSES" => LocalizationService.T("GlassesProbable"),
            "PROBABLE_NO_GLASSES" => LocalizationService.T("GlassesNotDetected"),
            "UNCERTAIN" => LocalizationService.T("GlassesUncertain"),
            "MANUAL_ACTIVE" => LocalizationService.T("GlassesManualActive"),
            _ => key
        };
        /// <summary>
        /// Redraws on every size change because all positions are computed from the canvas's actual
        /// size.
        /// </summary>
        private void WeeklyTrendCanvas_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => DrawWeeklyTrend();
        private void DrawWeeklyTrend()
        {
            // Skips drawing while the canvas is missing or too small to fit the margins. Otherwise
            // it clears all children first, so repeated resizes don't stack copies.
            if (WeeklyTrendCanvas == null || WeeklyTrendCanvas.ActualWidth < 40 || WeeklyTrendCanvas.ActualHeight < 30) return;
            WeeklyTrendCanvas.Children.Clear();
            var width = WeeklyTrendCanvas.ActualWidth;
            var height = WeeklyTrendCanvas.ActualHeight;
            var chartTop = 6.0;
            var axisReserve = 22.0;
            // Plot area: 6 px top margin, 22 px bottom reserve for day labels, 8 px on each side,
            // each side kept at least 10 px.
            var chartHeight = System.Math.Max(10.0, height - chartTop - axisReserve);
            var chartWidth = System.Math.Max(10.0, width - 8.0 - 8.0);

            // Líneas guía discretas para interpretar puntuación sin saturar la tarjeta.
            foreach (var guide in new[] { 70, 85 })
            {
                // Score 100 maps to chartTop and 0 to the bottom of the plot. With height 200,
                // chartHeight is 172, so guide 85 sits at 6 + 0.15 × 172 = 31.8.
                var y = chartTop + ((100 - guide) / 100.0 * chartHeight);
                var line = new Line { X1 = 8, X2 = width - 8, Y1 = y, Y2 = y };
                line.Stroke = ThemeBrush("BorderBrush", Color.FromRgb(226, 224, 234));
                line.StrokeThickness = 1;
                WeeklyTrendCanvas.Children.Add(line);
            }

            // Sorted by date so points run left to right in time, whatever order the service
            // returned.
            var days = _recentDays.OrderBy(x => x.Date).ToList();
            if (days.Count == 0) return;
            var points = new PointCollection();
            for (var i = 0; i < days.Count; i++)
            {
                // One day is centred; otherwise days spread evenly from 8 to 8 + chartWidth. E.g.
                // width 316 gives chartWidth 300 and, for seven days, a 50 px step.
                var x = days.Count == 1 ? 8 + (chartWidth / 2) : 8 + (i * chartWidth / (days.Count - 1));
                // Days without samples still get a date label but no point or dot, so the line
                // joins the scored days across gaps.
                var value = days[i].PostureSamples > 0 ? System.Math.Clamp(days[i].AveragePostureScore, 0, 100) : 0;
                var y = chartTop + ((100 - value) / 100.0 * chartHeight);
                if (days[i].PostureSamples > 0) points.Add(new Point(x, y));

                var label = new TextBlock { Text = days[i].Date.ToString("dd"), FontSize = 10, Foreground = ThemeBrush("TextSecondaryBrush", Color.FromRgb(120, 117, 130)) };
                label.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                // The label is centred under its x but clamped so it stays inside the canvas at
                // both ends.
                Canvas.SetLeft(label, System.Math.Clamp(x - label.DesiredSize.Width / 2, 0, System.Math.Max(0, width - label.DesiredSize.Width)));
                Canvas.SetTop(label, height - 17);
                WeeklyTrendCanvas.Children.Add(label);

                if (days[i].PostureSamples > 0)
                {
                    // Dot colour uses the same 85 and 70 thresholds as the guide lines.
                    var dot = new Ellipse { Width = 7, Height = 7, Fill = value >= 85 ? ThemeBrush("GoodBrush", Color.FromRgb(46, 150, 86)) : value >= 70 ? ThemeBrush("WarningBrush", Color.FromRgb(214, 140, 36)) : ThemeBrush("DangerBrush", Color.FromRgb(200, 70, 70)) };
                    Canvas.SetLeft(dot, x - 3.5);
                    Canvas.SetTop(dot, y - 3.5);
                    WeeklyTrendCanvas.Children.Add(dot);
                }
            }

            // A line and its shading need at least two scored points.
            if (points.Count >= 2)
            {
                // A copy, so adding the two bottom corners closes the shaded polygon without
                // changing the polyline's points.
                var area = new PointCollection(points);
                area.Add(new Point(points[points.Count - 1].X, chartTop + chartHeight));
                area.Add(new Point(points[0].X, chartTop + chartHeight));
                var shade = new Polygon { Points = area, Fill = ThemeBrush("AccentSoftBrush", Color.FromRgb(240, 237, 251)), Opacity = 0.72 };
                // Inserted at the front of the children so the shading and line sit beneath the
                // guide lines, labels and dots already added, which come later in the collection
                // and render on top.
                WeeklyTrendCanvas.Children.Insert(0, shade);

                var line = new Polyline { Points = points, Stroke = ThemeBrush("AccentBrush", Color.FromRgb(110, 86, 207)), StrokeThickness = 2.8, StrokeLineJoin = PenLineJoin.Round };
                WeeklyTrendCanvas.Children.Insert(1, line);
            }
        }
        /// <summary>
        /// Looks the key up through the resource tree and builds a plain brush from the fallback
        /// colour when it is missing or not a Brush.
        /// </summary>
        private Brush ThemeBrush(string key, Color fallback)
            => TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);

        private void Calendar_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the calendar closes, and the refresh after it picks up
            // anything the calendar changed.
            new ErgoCalendarWindow(_statistics) { Owner = this }.ShowDialog();
            RefreshData();
        }
        private void ExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // The suggested name carries today's date. ShowDialog returns a nullable bool, so only
            // an explicit true writes a file, and cancel does nothing.
            var dialog = new SaveFileDialog { Title = LocalizationService.T("ExportCsv"), Filter = "CSV (*.csv)|*.csv", FileName = $"ErgoWatch_{System.DateTime.Today:yyyy-MM-dd}.csv" };
            if (dialog.ShowDialog(this) == true) _statistics.ExportTodayCsv(dialog.FileName);
        }
        private void ExportJson_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { Title = LocalizationService.T("ExportJson"), Filter = "JSON (*.json)|*.json", FileName = $"ErgoWatch_{System.DateTime.Today:yyyy-MM-dd}.json" };
            // Same flow as the CSV export, writing JSON instead.
            if (dialog.ShowDialog(this) == true) _statistics.ExportTodayJson(dialog.FileName);
        }
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Example: 1534 m shows "≈ 1.53 km"; 742.6 m shows "≈ 743 m".
        /// </summary>
        private static string FormatDistance(double meters) => meters >= 1000 ? $"≈ {meters / 1000:0.00} km" : $"≈ {meters:0} m";
        /// <summary>
        /// Hours are shown only from one hour up; e.g. 65 minutes gives "01:05:00", 59.5 minutes
        /// gives "59:30".
        /// </summary>
        internal static string FormatDuration(System.TimeSpan value) => value.TotalHours >= 1 ? value.ToString(@"hh\:mm\:ss") : value.ToString(@"mm\:ss");
        /// <summary>
        /// Grid rows hold text that is already formatted, so the grid only displays them.
        /// </summary>
        private sealed record RecentDayRow(string Date, string Time, string Score, string Keys, string Breaks);
        /// <summary>
        /// Shared shape for every trace category; columns that don't apply hold "--".
        /// </summary>
        private sealed record TraceRow(string Category, string Condition, string Duration, string Percent, string Episodes, string Longest, string Confidence);
    }
}
