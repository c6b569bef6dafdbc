/*
 * Checks AudioService.IsQuietHours against a table of windows. Each row builds settings holding
 * only the window, adds a clock time to today's date, and compares the result, including windows
 * that cross midnight and windows whose two ends are equal.
 */
using ErgoWatchPro.Models;
using ErgoWatchPro.Services;

namespace ErgoWatchPro.Tests;

public sealed class AudioQuietHoursTests
{
    [Theory]
    [InlineData(false, "22:00", "07:00", "23:30", false)]
    [InlineData(true, "22:00", "07:00", "23:30", true)] // window crosses midnight
    [InlineData(true, "22:00", "07:00", "06:59", true)]
    [InlineData(true, "22:00", "07:00", "07:00", false)] // end is exclusive
    [InlineData(true, "13:00", "15:00", "14:00", true)]
    [InlineData(true, "13:00", "15:00", "12:00", false)]
    [InlineData(true, "09:00", "09:00", "03:00", true)] // equal ends: all day
    [InlineData(true, "late", "07:00", "23:30", false)] // unparsable: off
    public void IsQuietHours_FollowsTheConfiguredWindow(bool enabled, string start, string end, string time, bool expected)
    {
        var settings = new AppSettings { EnableAudioQuietHours = enabled, AudioQuietHoursStart = start, AudioQuietHoursEnd = end };
        // TimeSpan.Parse turns "23:30" into a time of day, so each row tests a clock time no
        // matter when the test runs.
        Assert.Equal(expected, AudioService.IsQuietHours(settings, DateTime.Today.Add(TimeSpan.Parse(time))));
    }
}
