/*
 * Tests the graph drawing helpers. SampleHelper picks the index range of samples visible in a
 * scrolled view. SkiaPathBuffer collects colored triangles, draws them onto a canvas, and is
 * emptied by Open. LttbDownsampler reduces a sample list to a target count while keeping its
 * important points.
 */
using ObnoTec.Controls;
using ObnoTec.Controls.Graphs;
using ObnoTec.Models;
using SkiaSharp;
using Xunit;

namespace ObnoTec.Framework.Tests;

public class GraphDataTests
{
    /// <summary>
    /// Samples i * step seconds apart, all with the value 50.
    /// </summary>
    private static List<Sample> Line(int count, double step = 1) =>
        Enumerable.Range(0, count).Select(i => new Sample(i * step, 50)).ToList();

    [Fact]
    public void VisibleRangeKeepsOneSampleBeyondEachEdge()
    {
        var points = Line(100);

        // 10 px per second, scrolled to 20 s, 200 px wide: 20 s to 40 s are visible.
        Assert.Equal(19, SampleHelper.FindFirst(10, 20, 0, points));
        Assert.Equal(41, SampleHelper.FindLast(200, 10, 20, 0, points));
        // A thick line reaches further in.
        Assert.Equal(18, SampleHelper.FindFirst(10, 20, 10, points));
        Assert.Equal(42, SampleHelper.FindLast(200, 10, 20, 10, points));
    }

    [Fact]
    public void VisibleRangeStaysInsideTheList()
    {
        var points = Line(10);

        // The results are clamped to the list: the last index is 9 even though 1000 px at 10 px
        // per second would span 100 s.
        Assert.Equal(0, SampleHelper.FindFirst(10, 0, 0, points));
        Assert.Equal(9, SampleHelper.FindLast(1000, 10, 0, 0, points));
        // Everything scrolled out on the left, or not reached yet on the right: an empty range.
        Assert.Equal(9, SampleHelper.FindFirst(10, 50, 0, points));
        Assert.Equal(0, SampleHelper.FindLast(100, 10, -50, 0, points));
        Assert.Equal(0, SampleHelper.FindLast(100, 10, 0, 0, new List<Sample>()));
    }

    [Fact]
    public void PathBufferGroupsTrianglesAndStartsOverOnOpen()
    {
        using var buffer = new SkiaPathBuffer();
        Assert.True(buffer.IsEmpty);

        // The pixel checks below sample inside the rectangle, at the point's center, and outside
        // both.
        buffer.AddRectangle(0, 0, 10, 5, SKColors.Red);
        buffer.AddPoint(new SKPoint(20, 20), SKColors.Blue, 6);
        Assert.Equal(4, buffer.TriangleCount);

        using var bitmap = new SKBitmap(40, 40);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            buffer.Draw(canvas, new SKPaint());
        }
        Assert.Equal(SKColors.Red, bitmap.GetPixel(5, 2));
        Assert.Equal(SKColors.Blue, bitmap.GetPixel(20, 20));
        Assert.Equal(SKColors.White, bitmap.GetPixel(30, 5));

        // Open returns a disposable and starts the buffer over, so disposing it at once leaves the
        // buffer empty.
        buffer.Open().Dispose();
        Assert.True(buffer.IsEmpty);
        Assert.Equal(0, buffer.TriangleCount);

        // Triangles given vertex by vertex count, and those added after a Draw are drawn too.
        foreach (var (x, y) in new[] { (0, 0), (10, 0), (10, 10) })
            buffer.Add(new SkiaVertex(x, y, SKColors.Red));
        Assert.Equal(1, buffer.TriangleCount);
        using (var canvas = new SKCanvas(bitmap))
        {
            buffer.Draw(canvas, new SKPaint());
            foreach (var (x, y) in new[] { (20, 20), (30, 20), (30, 30) })
                buffer.Add(new SkiaVertex(x, y, SKColors.Red));
            // The second Draw also draws triangles added after the first Draw. Pixel (28, 22) lies
            // in the triangle (20,20)-(30,20)-(30,30), because there x ≥ y.
            buffer.Draw(canvas, new SKPaint());
        }
        Assert.Equal(SKColors.Red, bitmap.GetPixel(28, 22));
    }

    [Fact]
    public void DownsamplingKeepsEndsAndPeaks()
    {
        var data = Line(1000, 0.01);
        // A spike at 5 s, index 500.
        data[500] = new Sample(5, 900);

        // Type transitions are switched off here; the spike alone has to survive.
        var result = LttbDownsampler.Downsample(data, 50, preserveTypeTransitions: false);

        Assert.Equal(50, result.Count);
        Assert.Equal(data[0], result[0]);
        Assert.Equal(data[999], result[49]);
        Assert.Contains(data[500], result);
        // No sample is picked twice.
        Assert.Equal(result.Count, result.Distinct().Count());
        // The type switches from Work to Rest at index 500. With the default settings, that sample
        // is kept.
        var typed = Enumerable.Range(0, 1000).Select(i => new Sample(i * 0.01, i % 7, i < 500 ? SampleType.Work : SampleType.Rest)).ToList();
        Assert.Contains(typed[500], LttbDownsampler.Downsample(typed, 50));
        // A target above the sample count returns the same list instance, not a copy.
        Assert.Same(data, LttbDownsampler.Downsample(data, 2000));
    }
}
