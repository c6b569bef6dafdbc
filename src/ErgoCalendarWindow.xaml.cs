/*
 * Draws one month as a grid of day cells built in code. Each ShowMonth call rebuilds the weekday
 * header and the day cells from DailyStatisticsService, and the two buttons move _month by one
 * month and call it again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ErgoWatchPro.Statistics;

namespace ErgoWatchPro;

public partial class ErgoCalendarWindow : Window
{
    private readonly DailyStatisticsService _statistics;
    /// <summary>
    /// Always the first day of a month: it starts on day 1, and AddMonths keeps day 1.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    public ErgoCalendarWindow(DailyStatisticsService statistics)
    {
        // Must come before ShowMonth, which fills the named grids that this call creates.
        InitializeComponent();
        _statistics = statistics;
        ShowMonth();
    }

    /// <summary>
    /// One cell per day of the month, the first one shifted to its weekday column. Days without a
    /// history file show only their number; a day without posture samples shows "--" as score,
    /// as in StatisticsWindow.
    /// </summary>
    private void ShowMonth()
    {
        var format = CultureInfo.CurrentCulture.DateTimeFormat;
        MonthTitleText.Text = _month.ToString("MMMM yyyy", CultureInfo.CurrentCulture);
        WeekdayGrid.Children.Clear();
        // AbbreviatedDayNames starts at Sunday. With Monday as the first day, i = 6 gives (1 + 6)
        // % 7 = 0, so Sunday ends the row.
        for (var i = 0; i < 7; i++)
            WeekdayGrid.Children.Add(new TextBlock { Text = format.AbbreviatedDayNames[((int)format.FirstDayOfWeek + i) % 7], HorizontalAlignment = HorizontalAlignment.Center });

        var days = _statistics.GetMonthDays(_month.Year, _month.Month);
        DaysGrid.Children.Clear();
        // Blank cells before day 1: a month starting on Wednesday, with Monday first, gives (3 - 1
        // + 7) % 7 = 2. The + 7 turns a Sunday start into 6 instead of -1.
        DaysGrid.FirstColumn = ((int)_month.DayOfWeek - (int)format.FirstDayOfWeek + 7) % 7;
        for (var d = 1; d <= DateTime.DaysInMonth(_month.Year, _month.Month); d++)
        {
            var date = _month.AddDays(d - 1);
            // Matched by date only; if two entries share a date, the first one is shown.
            var day = days.FirstOrDefault(x => x.Date.Date == date);
            var cell = new StackPanel { Margin = new Thickness(6) };
            cell.Children.Add(new TextBlock { Text = d.ToString(), FontWeight = FontWeights.SemiBold });
            if (day is not null)
            {
                cell.Children.Add(new TextBlock { Text = StatisticsWindow.FormatDuration(day.MonitoringTime) });
                cell.Children.Add(new TextBlock { Text = day.PostureSamples > 0 ? $"{day.AveragePostureScore}/100" : "--" });
            }
            var border = new Border { Child = cell, BorderThickness = new Thickness(1), Margin = new Thickness(2) };
            border.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            DaysGrid.Children.Add(border);
        }
    }

    private void PreviousMonth_Click(object sender, RoutedEventArgs e)
    {
        _month = _month.AddMonths(-1);
        ShowMonth();
    }

    private void NextMonth_Click(object sender, RoutedEventArgs e)
    {
        _month = _month.AddMonths(1);
        ShowMonth();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
