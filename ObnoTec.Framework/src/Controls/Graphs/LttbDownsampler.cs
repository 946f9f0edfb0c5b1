using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec.Controls.Graphs
{
    /// <summary>
    /// Efficient LTTB (Largest Triangle Three Buckets) downsampling implementation.
    /// Reduces large datasets while preserving visual characteristics.
    /// </summary>
    public static class LttbDownsampler
    {
        /// <summary>
        /// Downsamples a list of samples using the LTTB algorithm.
        /// </summary>
        /// <param name="data">Original sample list</param>
        /// <param name="threshold">Target number of output points</param>
        /// <param name="preserveTypeTransitions">If true, preserves points at Work/Rest/Prep/Post transitions</param>
        /// <returns>Downsampled sample list</returns>
        public static IList<Sample> Downsample(IList<Sample> data, int threshold, bool preserveTypeTransitions = true)
        {
            if(data == null || data.Count == 0)
                return data;

            if(data.Count <= threshold)
                return data;

            if(threshold < 2)
                return new[] { data[0], data[data.Count - 1] };

            // LTTB algorithm
            if(preserveTypeTransitions)
            {
                return DownsampleWithTypePreservation(data, threshold);
            }
            
            return DownsampleSegment(data, 0, data.Count - 1, threshold);
        }

        /// <summary>
        /// LTTB with type transition preservation.
        /// Detects type transitions and preserves data around them.
        /// </summary>
        private static IList<Sample> DownsampleWithTypePreservation(IList<Sample> data, int threshold)
        {
            // First pass: identify type transition boundaries
            var boundaries = new List<Tuple<int, int>>();
            int segmentStart = 0;

            for(int i = 1; i < data.Count; i++)
            {
                var prevType = data[i - 1].Type;
                var currType = data[i].Type;

                // Detect type change or NonRecording boundary
                bool typeChanged = (prevType & SampleType.MaskIndividual) != (currType & SampleType.MaskIndividual);
                bool isNonRecording = (currType & SampleType.NonRecording) == SampleType.NonRecording;

                if(typeChanged || isNonRecording)
                {
                    if(i > segmentStart + 1)
                    {
                        boundaries.Add(Tuple.Create(segmentStart, i - 1));
                    }
                    segmentStart = i;
                }
            }

            // Don't forget the last segment
            if(segmentStart < data.Count - 1)
            {
                boundaries.Add(Tuple.Create(segmentStart, data.Count - 1));
            }

            // If no boundaries found, treat whole dataset as one segment
            if(boundaries.Count <= 1)
            {
                return DownsampleSegment(data, 0, data.Count - 1, threshold);
            }

            // Allocate points per boundary segment
            int pointsPerSegment = Math.Max(2, threshold / boundaries.Count);
            var result = new List<Sample>();

            foreach(var boundary in boundaries)
            {
                int start = boundary.Item1;
                int end = boundary.Item2;
                int segmentSize = end - start + 1;

                // Distribute remaining points to the last segment
                int targetPoints = pointsPerSegment;
                if(boundary == boundaries.Last())
                {
                    targetPoints = threshold - result.Count;
                }

                var downsampled = DownsampleSegment(data, start, end, Math.Min(targetPoints, segmentSize));
                
                if(boundary == boundaries[0])
                {
                    result.AddRange(downsampled);
                }
                else if(downsampled.Count > 0)
                {
                    for(int i = 0; i < downsampled.Count; i++)
                    {
                        result.Add(downsampled[i]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Core LTTB algorithm applied to a segment of the data.
        /// </summary>
        private static IList<Sample> DownsampleSegment(IList<Sample> data, int start, int end, int threshold)
        {
            int dataSize = end - start + 1;

            if(dataSize <= threshold)
            {
                // Return the segment as-is if small enough
                var result = new List<Sample>(dataSize);
                for(int i = start; i <= end; i++)
                    result.Add(data[i]);
                return result;
            }

            if(threshold < 2)
                return new[] { data[start], data[end] };

            var downsampled = new List<Sample>(threshold);

            // Always include first point
            downsampled.Add(data[start]);

            // Downsample middle points
            double bucketSize = (double)(dataSize - 2) / (threshold - 2);
            Sample a = data[start]; // First point in previous bucket

            for(int i = 0; i < threshold - 2; i++)
            {
                int nextStart = start + 1 + (int)(i * bucketSize);
                int nextEnd = start + 1 + (int)((i + 1) * bucketSize);
                nextEnd = Math.Min(nextEnd, end);

                // Calculate average of next bucket (for area computation)
                Sample avg = ComputeAverage(data, nextEnd, Math.Min(nextEnd + (int)bucketSize, end + 1));

                // Find point in current bucket that forms largest triangle
                double largestArea = -1;
                int largestAreaIndex = nextStart;

                for(int j = nextStart; j < nextEnd; j++)
                {
                    double area = ComputeTriangleArea(a, data[j], avg);
                    if(area > largestArea)
                    {
                        largestArea = area;
                        largestAreaIndex = j;
                    }
                }

                downsampled.Add(data[largestAreaIndex]);
                a = data[largestAreaIndex];
            }

            // Always include last point
            downsampled.Add(data[end]);

            return downsampled;
        }

        /// <summary>
        /// Computes the area of a triangle formed by three points.
        /// Uses the cross product formula.
        /// </summary>
        private static double ComputeTriangleArea(Sample p1, Sample p2, Sample p3)
        {
            double x1 = p1.Time, y1 = p1.Value;
            double x2 = p2.Time, y2 = p2.Value;
            double x3 = p3.Time, y3 = p3.Value;

            // Area = 0.5 * |x1(y2-y3) + x2(y3-y1) + x3(y1-y2)|
            return Math.Abs((x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2)) / 2);
        }

        /// <summary>
        /// Computes the average point of a data segment.
        /// Used as the reference point for triangle area computation.
        /// </summary>
        private static Sample ComputeAverage(IList<Sample> data, int start, int end)
        {
            if(start >= end || start >= data.Count)
                return new Sample(0, 0, SampleType.Unknown);

            double sumX = 0, sumY = 0;
            int count = 0;

            for(int i = start; i < end && i < data.Count; i++)
            {
                sumX += data[i].Time;
                sumY += data[i].Value;
                count++;
            }

            if(count == 0)
                return new Sample(0, 0, SampleType.Unknown);

            return new Sample(sumX / count, sumY / count, SampleType.Unknown);
        }

        /// <summary>
        /// Gets statistics about the downsampling operation.
        /// </summary>
        public class DownsamplingStats
        {
            public int OriginalCount { get; set; }
            public int DownsampledCount { get; set; }
            public double ReductionPercent => 100.0 * (1.0 - (double)DownsampledCount / OriginalCount);
            public long ElapsedMilliseconds { get; set; }

            public override string ToString()
            {
                return $"{OriginalCount} → {DownsampledCount} ({ReductionPercent:F1}% reduction in {ElapsedMilliseconds}ms)";
            }
        }

        /// <summary>
        /// Downsamples with timing statistics.
        /// </summary>
        public static IList<Sample> DownsampleWithStats(
            IList<Sample> data,
            int threshold,
            bool preserveTypeTransitions,
            out DownsamplingStats stats)
        {
            var sw = Stopwatch.StartNew();
            var result = Downsample(data, threshold, preserveTypeTransitions);
            sw.Stop();

            stats = new DownsamplingStats
            {
                OriginalCount = data.Count,
                DownsampledCount = result.Count,
                ElapsedMilliseconds = sw.ElapsedMilliseconds
            };

            return result;
        }
    }
}
