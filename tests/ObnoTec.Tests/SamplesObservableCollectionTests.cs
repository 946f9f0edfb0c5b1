/*
 * Checks that SamplesObservableCollection keeps the highest of each four samples added. AddSample
 * returns true and hands that peak back through its ref argument, so chaining two collections
 * reduces by four and then by sixteen.
 */
using ObnoTec.Models;
using Xunit;

namespace ObnoTec.Tests;

public class SamplesObservableCollectionTests
{
    [Fact]
    public void EachLevelKeepsThePeakOfFourAndPassesItOn()
    {
        var x4 = new SamplesObservableCollection();
        var x16 = new SamplesObservableCollection();
        for (int i = 0; i < 16; i++)
        {
            var sample = new Sample(i * 0.1, i == 6 ? 90 : i);
            if (x4.AddSample(ref sample))
                x16.AddSample(ref sample);
        }

        Assert.Equal(new[] { 3.0, 90.0, 11.0, 15.0 }, x4.Select(s => s.Value));
        // The kept peak keeps its own time: 90 was sample 6, at 0.6 s.
        Assert.Equal(0.6, x4[1].Time, 3);
        Assert.Equal(90.0, Assert.Single(x16).Value);

        x4.Clear();
        var first = new Sample(0, 1);
        // After Clear, a single sample does not complete a group of four, so nothing is kept or
        // passed on.
        Assert.False(x4.AddSample(ref first));
        Assert.Empty(x4);
    }
}
