/*
 * Computes descriptive statistics for an array of samples: once over all values, then again for
 * samples flagged as work and for the remaining rest samples. Calculate sorts each value set once,
 * reads the minimum and peak from its ends, and gets the median and quartiles from Percentile by
 * interpolating between neighbouring ranks. The work and rest groups go through the same steps as
 * the overall set. A null or empty input returns an instance whose properties are all zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTec.Models;

namespace ObnoTec
{
    /// <summary>
    /// Statistics of an EMG signal over sample values, overall and split into work (SampleType.Work) and rest samples.
    /// </summary>
    public class StatisticsCalculator
    {
        public double Minimum { get; private set; }
        public double Peak { get; private set; }
        public double Average { get; private set; }
        public double Median { get; private set; }
        public double DeviationPercent { get; private set; }
        public double LowerQuartile { get; private set; }
        public double UpperQuartile { get; private set; }
        public double StandardDeviation { get; private set; }
        public double Power { get; private set; }
        public double Mode { get; private set; }

        public double WorkAverage { get; private set; }
        public double WorkAverageDeviation { get; private set; }
        public double WorkMode { get; private set; }
        public double WorkMedian { get; private set; }
        public double WorkPeak { get; private set; }
        public double WorkMinimum { get; private set; }
        public double WorkLowerQuartile { get; private set; }
        public double WorkUpperQuartile { get; private set; }
        public double WorkStandardDeviation { get; private set; }

        public double RestAverage { get; private set; }
        public double RestAverageDeviation { get; private set; }
        public double RestMode { get; private set; }
        public double RestMedian { get; private set; }
        public double RestPeak { get; private set; }
        public double RestMinimum { get; private set; }
        public double RestLowerQuartile { get; private set; }
        public double RestUpperQuartile { get; private set; }
        public double RestStandardDeviation { get; private set; }

        /// <summary>
        /// The time window is inclusive at both ends, and Where keeps the collection's order, which
        /// the Power sum relies on.
        /// </summary>
        public static StatisticsCalculator Calculate(ICollection<Sample> samples, double startSec, double endSec) =>
            Calculate(samples.Where(s => s.Time >= startSec && s.Time <= endSec).ToArray());

        public static StatisticsCalculator Calculate(Sample[] samples)
        {
            var stats = new StatisticsCalculator();
            // On null or empty input every property keeps its default of 0.
            if (samples == null || samples.Length == 0)
                return stats;

            var values = samples.Select(s => s.Value).ToArray();
            // Minimum, Peak and Percentile all index into this sorted copy, so the sort must come
            // first; samples itself keeps its original order.
            Array.Sort(values);
            stats.Minimum = values[0];
            stats.Peak = values[values.Length - 1];
            stats.Average = values.Average();
            stats.Median = Percentile(values, 0.5);
            stats.LowerQuartile = Percentile(values, 0.25);
            stats.UpperQuartile = Percentile(values, 0.75);
            // This is the population deviation, dividing by the count rather than count minus one:
            // for values 1 and 3 the average is 2 and the result is sqrt((1 + 1) / 2) = 1.
            stats.StandardDeviation = Deviation(values, stats.Average);
            // This is the mean absolute deviation as a percentage of the average: for values 1 and
            // 3 it is 100 * 1 / 2 = 50. A zero average gives 0 instead of dividing by zero.
            stats.DeviationPercent = stats.Average == 0 ? 0 : 100 * values.Average(v => Math.Abs(v - stats.Average)) / stats.Average;
            stats.Mode = ModeOf(values);
            // This is a left-rectangle time integral over the samples in input order, and the last
            // sample's value is never used. For values 2 and 4 at 0 s and 0.5 s the result is 2 *
            // 0.5 = 1. A step backwards in time subtracts from the sum.
            for (int i = 1; i < samples.Length; i++)
                stats.Power += samples[i - 1].Value * (samples[i].Time - samples[i - 1].Time);

            // A sample counts as work only when every bit of SampleType.Work is set. Every other
            // sample, including one with no flags, counts as rest.
            var work = samples.Where(s => (s.Type & SampleType.Work) == SampleType.Work).Select(s => s.Value).OrderBy(v => v).ToArray();
            var rest = samples.Where(s => (s.Type & SampleType.Work) != SampleType.Work).Select(s => s.Value).OrderBy(v => v).ToArray();
            // If a group has no samples, all of its properties stay 0.
            if (work.Length > 0)
            {
                stats.WorkAverage = work.Average();
                // Unlike DeviationPercent, this is the mean absolute deviation in raw units, not a
                // percentage.
                stats.WorkAverageDeviation = work.Average(v => Math.Abs(v - stats.WorkAverage));
                stats.WorkMode = ModeOf(work);
                stats.WorkMedian = Percentile(work, 0.5);
                stats.WorkPeak = work[work.Length - 1];
                stats.WorkMinimum = work[0];
                stats.WorkLowerQuartile = Percentile(work, 0.25);
                stats.WorkUpperQuartile = Percentile(work, 0.75);
                stats.WorkStandardDeviation = Deviation(work, stats.WorkAverage);
            }
            if (rest.Length > 0)
            {
                stats.RestAverage = rest.Average();
                stats.RestAverageDeviation = rest.Average(v => Math.Abs(v - stats.RestAverage));
                stats.RestMode = ModeOf(rest);
                stats.RestMedian = Percentile(rest, 0.5);
                stats.RestPeak = rest[rest.Length - 1];
                stats.RestMinimum = rest[0];
                stats.RestLowerQuartile = Percentile(rest, 0.25);
                stats.RestUpperQuartile = Percentile(rest, 0.75);
                stats.RestStandardDeviation = Deviation(rest, stats.RestAverage);
            }
            return stats;
        }

        // Linear interpolation between the closest ranks of sorted values.
        private static double Percentile(double[] sorted, double p)
        {
            // Examples: with 5 values and p = 0.25 the rank is 1.0, so low = high = 1 and the
            // value is exact. With 4 values and p = 0.5 the rank is 1.5, which blends sorted[1]
            // and sorted[2] with fraction 0.5. A single value always returns itself.
            double rank = p * (sorted.Length - 1);
            int low = (int)Math.Floor(rank);
            int high = (int)Math.Ceiling(rank);
            return MathHelper.Lerp(sorted[low], sorted[high], rank - low);
        }

        private static double Deviation(double[] values, double average) =>
            Math.Sqrt(values.Average(v => (v - average) * (v - average)));

        /// <summary>
        /// Returns the most frequent exact value, and ties go to the smallest. When all values
        /// differ, the result equals the smallest value.
        /// </summary>
        private static double ModeOf(double[] values) =>
            values.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
    }
}
