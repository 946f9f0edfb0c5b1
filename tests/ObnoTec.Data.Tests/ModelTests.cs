/*
 * Checks model calculations without a database. It covers work/rest statistics over a short sample
 * trace, and file round trips for templates and periods. It also covers the plain
 * CalculateStatistics paths of work/rest, ETS, device and template channels.
 */
using ObnoTec.Models;
using ObnoTec.Models.Sessions;
using ObnoTec.Models.Channels;
using Xunit;

namespace ObnoTec.Data.Tests;

public class ModelTests
{
    [Fact]
    public void WorkRestStatisticsSplitWorkFromRest()
    {
        var session = new WorkRestSession();
        // Trace: rest samples 2 and 2, then work 10, 10, 20 starting at the Prepare|Work sample,
        // then a release at 2.5 back to 2.
        var graph = new Graph
        {
            Channel1Emg = new[]
            {
                new Sample(0, 2), new Sample(0.5, 2),
                new Sample(1, 10, SampleType.Prepare | SampleType.Work), new Sample(1.5, 10, SampleType.Work), new Sample(2, 20, SampleType.Work),
                new Sample(2.5, 2, SampleType.Prepare | SampleType.Release), new Sample(3, 2),
            }
        };

        session.NewCalculateStatistics(graph);

        var c = session.Channel1;
        // Peak 20 and minimum 2 cover all samples. Work minimum is 10 and work peak 20, and the
        // median of 10, 10, 20 is 10. Every rest sample is 2, so the rest average is 2.
        Assert.Equal((20.0, 2.0, 10.0, 20.0, 10.0, 2.0), (c.Peak, c.Minimum, c.WorkMinimum, c.WorkPeak, c.WorkMedian, c.RestAverage));
        // WorkAverage is (10 + 10 + 20) / 3 = 13.333..., compared to six decimal places.
        Assert.Equal(40.0 / 3, c.WorkAverage, 6);
        Assert.Equal(1, c.ValidOnsets);
        // Channel2 has no samples, so its work average stays 0.
        Assert.Equal(0, session.Channel2.WorkAverage);
    }

    [Fact]
    public void TemplateAndPeriodFilesRoundTrip()
    {
        var folder = Directory.CreateTempSubdirectory("obnotec").FullName;
        var template = new Template { AuthorId = 3, Name = "Ramp", Date = new DateTime(2024, 2, 3), LineWidth = 2, Trials = 4, ScaleX = 10, ScaleY = 100, ScaleY2 = 50, Channel1Name = "A", Channel2Name = "B", Channel1 = new[] { new Sample(0.5, 0.25) } };
        var period = new Period { Id = 5, AuthorId = 3, Name = "Rest", Date = new DateTime(2024, 2, 3), Samples = new[] { new Sample(1, 30) } };

        Template.Save(Path.Combine(folder, "t.tpl"), template);
        Period.Save(Path.Combine(folder, "p.per"), period);
        var t = Template.Load(Path.Combine(folder, "t.tpl"));
        var p = Period.Load(Path.Combine(folder, "p.per"));
        // The folder is deleted before the asserts; the loaded objects are already in memory.
        Directory.Delete(folder, true);

        // The template's Id is not restored and comes back as -1. Channel2 stays null because it
        // was never set.
        Assert.Equal((-1L, "Ramp", 2.0, 4, "B", null), (t.Id, t.Name, t.LineWidth, t.Trials, t.Channel2Name, t.Channel2));
        Assert.Equal(template.Channel1, t.Channel1);
        // Unlike the template, the period keeps its Id of 5.
        Assert.Equal((5L, "Rest", period.Date), (p.Id, p.Name, p.Date));
        Assert.Equal(period.Samples, p.Samples);
    }
    [Fact]
    public void SessionStatisticsOnPlainData()
    {
        var workRest = new WorkRestSession();
        workRest.CalculateStatistics(new Graph
        {
            Channel1Emg = new[]
            {
                new Sample(0, 2), new Sample(0.5, 2),
                new Sample(1, 6, SampleType.Prepare | SampleType.Work), new Sample(1.5, 10, SampleType.Work), new Sample(2, 20, SampleType.Work),
                new Sample(2.5, 2, SampleType.Prepare | SampleType.Release), new Sample(3, 2),
            }
        });
        // The older CalculateStatistics, run on a similar trace whose first work sample is 6,
        // yields an AverageOnset of 0.5.
        Assert.Equal(0.5, workRest.Channel1.AverageOnset);

        var etsGraph = new Graph
        {
            Channel1Emg = new[] { new Sample(0, 1, SampleType.NormalMep), new Sample(1, 5, SampleType.ThresholdCrossUp), new Sample(3, 1, SampleType.ThresholdCrossDown) },
            Channel1Threshold = new[] { new Sample(0, 3) }
        };
        var ets = new EtsSession { WorkTime = TimeSpan.FromSeconds(5), Trials = 1, TotalTime = TimeSpan.FromSeconds(10), Graph = etsGraph };
        ets.CalculateStatistics(etsGraph);
        Assert.Equal(80, ets.AverageScore, 6);

        var device = new DeviceSession { HasTwoChannels = true, AveragemA1 = 10, AveragemA2 = 20, Stim1 = 4, Stim2 = 6 };
        // With two channels, both figures are channel means: (10 + 20) / 2 = 15 and (4 + 6) / 2 =
        // 5.
        Assert.Equal((15.0, 5.0), (device.AveragemA, device.Stim));

        var templates = new TemplatesChannel();
        templates.CalculateStatistics(new[] { new Sample(5, 1), new Sample(6, 1) }, new[] { new Sample(0, 0), new Sample(1, 1) });
        Assert.Equal(0, templates.AverageDeviation);
    }
}
