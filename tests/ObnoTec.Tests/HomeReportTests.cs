/*
 * Checks how ReportHelper folds device sessions into home report entries, and how entries are
 * averaged and laid out as chart series. A report gives one entry per calendar day, while a plain
 * list of sessions gives one entry per session. Session builds a DeviceSession with Id 100 +
 * number and threshold 3, so that each day's values can be traced by hand.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using Xunit;

namespace ObnoTec.Tests;

public class HomeReportTests
{
    private static DeviceSession Session(int number, DateTime date, double work, int emgMinutes, double mA1) => new DeviceSession
    {
        Id = 100 + number,
        Number = number,
        Date = date,
        EmgTime = TimeSpan.FromMinutes(emgMinutes),
        AveragemA1 = mA1,
        Channel1 = new ObnoTec.Models.Channels.DeviceChannel { WorkAverage = work, AverageThreshold = 3 },
    };

    [Fact]
    public void DeviceReportGivesOneEntryPerDayThatKeepsItsSessions()
    {
        var morning = Session(1, new DateTime(2024, 5, 3, 9, 0, 0), 10, 10, 20);
        var evening = Session(2, new DateTime(2024, 5, 3, 19, 0, 0), 30, 20, 40);
        var next = Session(3, new DateTime(2024, 5, 4, 9, 0, 0), 5, 15, 0);
        // The sessions are given out of date order; the day entry still lists the morning session
        // before the evening one.
        var report = new DeviceReport { Sessions = new[] { next, morning, evening } };

        var entries = ReportHelper.CreateReportEntries(report);

        Assert.Equal(2, entries.Length);
        var day = entries[0];
        Assert.Equal(new DateTime(2024, 5, 3), day.Date);
        Assert.Equal(new[] { morning, evening }, day.Sessions);
        // Work and mA1 are means per day: (10 + 30) / 2 = 20 and (20 + 40) / 2 = 30. EMG time is
        // summed: 10 + 20 = 30 minutes.
        Assert.Equal(20, day.Channel1.WorkAverage);
        Assert.Equal(30, day.AveragemA1);
        Assert.Equal(TimeSpan.FromMinutes(30), day.EmgTime);
        Assert.Equal(3, day.AverageThreshold);
        // A day entry stands for several sessions, so it carries Id 0 rather than a session's Id.
        Assert.Equal(0, day.Id);

        // Given sessions instead of a report, the two sessions on 3 May are not merged.
        var perSession = ReportHelper.CreateReportEntries(new[] { morning, evening });
        Assert.Equal(new[] { 10.0, 30.0 }, perSession.Select(e => e.Channel1.WorkAverage));
    }

    [Fact]
    public void MonthAverageAndEntrySetChartTheEntries()
    {
        var entries = new[]
        {
            new HomeReportEntry { Date = new DateTime(2024, 5, 1), EmgTime = TimeSpan.FromMinutes(10), AverageScore = 50, Channel1 = { WorkAverage = 4, Peak = 9 } },
            new HomeReportEntry { Date = new DateTime(2024, 5, 2), EmgTime = TimeSpan.FromMinutes(20), AverageScore = 70, Channel1 = { WorkAverage = 8, Peak = 3 } },
        };

        // Average keeps the first entry's date and takes the mean of each value: (4 + 8) / 2 = 6,
        // (50 + 70) / 2 = 60, and (10 + 20) / 2 = 15 minutes.
        var average = entries.Average();
        Assert.Equal(new DateTime(2024, 5, 1), average.Date);
        Assert.Equal(6, average.Channel1.WorkAverage);
        Assert.Equal(60, average.AverageScore);
        Assert.Equal(TimeSpan.FromMinutes(15), average.EmgTime);

        // Empty charts as zeros, and SessionTime is given in minutes.
        var set = new EntrySet(entries.Append(HomeReportEntry.Empty));
        Assert.Equal(new[] { 4.0, 8.0, 0.0 }, set.Channel1.WorkAverage);
        Assert.Equal(new[] { 10.0, 20.0, 0.0 }, set.SessionTime);
        Assert.Equal(new[] { 50.0, 70.0, 0.0 }, set.AverageScore);

        // A set built from sessions charts the work-rest session's TotalTime of 2 minutes as
        // EmgTime 2.
        var sessions = new EntrySet(new[] { new WorkRestSession { Channel1 = { Peak = 12 }, TotalTime = TimeSpan.FromMinutes(2) } });
        Assert.Equal(new[] { 12.0 }, sessions.Channel1.Peak);
        Assert.Equal(new[] { 2.0 }, sessions.EmgTime);
    }
}
