/*
 * Splits one EMG trace into work and rest phases by each sample's type flags. It stores averages,
 * deviations, peaks and, for each work probe, the delays to muscle onset and release.
 * CalculateStatistics computes its figures itself and then calls CalculateOnsetsAndReleases, which
 * derives a per-probe threshold from samples after the onset window. NewCalculateStatistics takes
 * its figures from StatisticsCalculator and is paired with NewCalculateOnsetsAndReleases, which
 * WorkRestSession calls after it. The window searches expect samples in ascending time.
 */
using ObnoTec.Data;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ObnoTec.Models.Channels
{
    public class WorkRestChannel : IPacketable
    {
        public WorkRestChannel()
        {
            Unit = "µV";
        }

        public double WorkAverage { get; set; }
        public double WorkAverageDeviation { get; set; }
        public double WorkAverageDeviationPercent => WorkAverage == 0 ? 0 : 100 * WorkAverageDeviation / WorkAverage;
        public double Peak { get; set; }
        public double AverageOnset { get; set; }
        public double ValidOnsets { get; set; }
        public double RestAverage { get; set; }
        public double RestAverageDeviation { get; set; }
        public double RestAverageDeviationPercent => RestAverage == 0 ? 0 : 100 * RestAverageDeviation / RestAverage;
        public double Minimum { get; set; }
        public double AverageRelease { get; set; }
        public double ValidReleases { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// Shows the average release time to one decimal only when at least one release was found
        /// and it is under 2 seconds, otherwise the text &gt; 2 sec; 2 seconds is also the longest
        /// release window.
        /// </summary>
        public string AverageReleaseText => (ValidReleases > 0 && 2 > AverageRelease) ? AverageRelease.ToString("0.0") : $"> 2 sec";

        [Ignore]
        public double Range => Peak - Minimum;
        [Ignore]
        public double WorkMode { get; set; }
        [Ignore]
        public double RestMode { get; set; }
        [Ignore]
        public double WorkMedian { get; set; }
        [Ignore]
        public double RestMedian { get; set; }
        [Ignore]
        public double WorkStandardDeviation { get; set; }
        [Ignore]
        public double RestStandardDeviation { get; set; }
        [Ignore]
        public double WorkPeak { get; set; }
        [Ignore]
        public double RestPeak { get; set; }
        [Ignore]
        public double WorkMinimum { get; set; }
        [Ignore]
        public double RestMinimum { get; set; }
        [Ignore]
        public double WorkRange => WorkPeak - WorkMinimum;
        [Ignore]
        public double RestRange => RestPeak - RestMinimum;
        [Ignore]
        public double WorkLowerQuartile { get; set; }
        [Ignore]
        public double RestLowerQuartile { get; set; }
        [Ignore]
        public double WorkUpperQuartile { get; set; }
        [Ignore]
        public double RestUpperQuartile { get; set; }
        /// <summary>
        /// Both work and rest MVC ratios divide by the overall Peak, not by WorkPeak, and give 0
        /// when Peak is 0.
        /// </summary>
        [Ignore]
        public double WorkMvc => Peak == 0 ? 0 : WorkAverage / Peak;
        [Ignore]
        public double RestMvc => Peak == 0 ? 0 : RestAverage / Peak;
        [Ignore]
        public double WorkInterQuartileRange => WorkUpperQuartile - WorkLowerQuartile;
        [Ignore]
        public double RestInterQuartileRange => RestUpperQuartile - RestLowerQuartile;

        #region Statistics

        public void CalculateStatistics(Sample[] emg)
        {
            // Null or empty input leaves all figures unchanged.
            if (emg == null || emg.Length == 0)
            {
                return;
            }

            Peak = emg.Max(x => x.Value);
            Minimum = emg.Min(x => x.Value);

            // With this start value, any sample before the first prepare sample whose time is at
            // most 10001 gives a difference of at most 1 and is skipped, so it feeds neither
            // average.
            var lastWorkPrepare = 10000.0;

            var workSamples = new List<double>();
            var restSamples = new List<double>();

            foreach (var sample in emg)
            {
                var type = sample.Type;

                // Flags are tested as bits, so a sample carrying Onset or Separator is left out of
                // both averages whatever other flags it has.
                if ((type & (SampleType.Onset | SampleType.Separator)) != 0)
                {
                    continue;
                }

                if ((sample.Type & SampleType.Prepare) == SampleType.Prepare)
                {
                    lastWorkPrepare = sample.Time;
                }

                // Dont use the stabilization parts
                if (sample.Time - lastWorkPrepare <= 1)
                {
                    continue;
                }

                // Work samples
                if ((type & SampleType.Work) == SampleType.Work)
                {
                    workSamples.Add(sample.Value);
                }
                // Rest samples
                else
                {
                    // Every kept sample lacking the Work flag counts as rest, whatever its other
                    // flags.
                    restSamples.Add(sample.Value);
                }
            }

            // A phase without samples keeps its previous average and deviation rather than being
            // reset.
            if (workSamples.Count > 0)
            {
                WorkAverage = workSamples.Average();
                // Mean absolute deviation from the mean; e.g. 8, 10 and 12 give an average of 10
                // and a deviation of (2+0+2)/3 ≈ 1.33.
                WorkAverageDeviation = workSamples.Average(x => Math.Abs(x - WorkAverage));
            }

            if (restSamples.Count > 0)
            {
                RestAverage = restSamples.Average();
                RestAverageDeviation = restSamples.Average(x => Math.Abs(x - RestAverage));
            }

            CalculateOnsetsAndReleases(emg);
        }

        /// <summary>
        /// A work probe starts at a sample flagged both Prepare and Work. For each probe, records
        /// the onset delay after the probe start and, when the probe ends on a sample flagged
        /// Prepare and Release, the release delay after the probe end.
        /// </summary>
        private void CalculateOnsetsAndReleases(Sample[] emg)
        {
            var onsets = new List<double>();
            var releases = new List<double>();

            for (var i = 0; i < emg.Length; i++)
            {
                // Find a work probe
                if ((emg[i].Type & (SampleType.Prepare | SampleType.Work)) != (SampleType.Prepare | SampleType.Work))
                {
                    continue;
                }

                // Find end of probe
                var j = i;
                // j stops on the first sample without the Work flag, or on the last sample if the
                // trace ends inside the probe.
                while (j < (emg.Length - 1) && (emg[j].Type & SampleType.Work) == SampleType.Work)
                {
                    j++;
                }

                // Check probe length (left and right windows)
                var windowSize = emg[j].Time - emg[i].Time < 2.9 ? 1 : 2;

                // Calculate onset search window
                var onsetStart = (double)emg[i].Time;
                var onsetEnd = onsetStart + windowSize;

                // Calculate release search window
                var releaseStart = (double)emg[j].Time;
                var releaseEnd = releaseStart + windowSize;

                // Calculate onset threshold
                var onsetThreshold = 0D;
                var onsetThresholdSampleCount = 0;

                // The threshold averages the kept samples from onsetEnd up to but excluding
                // onsetEnd + 1; e.g. an onset window of 10–11 averages the samples from 11 to just
                // below 12.
                for (var sampleIndex = i; sampleIndex < emg.Length; sampleIndex++)
                {
                    if (emg[sampleIndex].Time >= onsetEnd + 1)
                    {
                        break;
                    }

                    var sampleType = emg[sampleIndex].Type;

                    // Skip onset and separator samples
                    if ((sampleType & (SampleType.Onset | SampleType.Separator)) != 0)
                    {
                        continue;
                    }

                    // Only use the second after the onset window
                    if (emg[sampleIndex].Time < onsetEnd)
                    {
                        continue;
                    }

                    onsetThreshold += emg[sampleIndex].Value;
                    onsetThresholdSampleCount++;
                }

                // With no qualifying samples the threshold stays 0, so the onset limit is 0 and
                // the first kept sample above 0 counts as onset.
                if (onsetThresholdSampleCount > 0) onsetThreshold /= onsetThresholdSampleCount;

                // Onset needs 75% of that average, and release means dropping below 37.5%; e.g. a
                // threshold of 40 gives an onset limit of 30 and a release threshold of 15.
                var onsetLimit = onsetThreshold * 0.75;

                // Release threshold
                var releaseThreshold = onsetThreshold * 0.375;

                var currentIndex = i;

                // Find onset
                while (currentIndex < emg.Length && emg[currentIndex].Time < onsetEnd)
                {
                    var test = emg[currentIndex];

                    if ((test.Type & (SampleType.Onset | SampleType.Separator)) == 0 && test.Value > onsetLimit)
                    {
                        // Onset delay is measured from the probe start, so with ordered samples it
                        // stays below the window size.
                        onsets.Add(test.Time - onsetStart);
                        break;
                    }

                    currentIndex++;
                }

                var releaseIndex = j;

                // Find release
                if ((emg[j].Type & (SampleType.Prepare | SampleType.Release)) == (SampleType.Prepare | SampleType.Release))
                {
                    while (releaseIndex < emg.Length && emg[releaseIndex].Time < releaseEnd)
                    {
                        var test = emg[releaseIndex];

                        if ((test.Type & (SampleType.Onset | SampleType.Separator)) == 0 && test.Value < releaseThreshold)
                        {
                            releases.Add(test.Time - releaseStart);
                            break;
                        }

                        releaseIndex++;
                    }
                }

                // The loop's increment then resumes after releaseIndex, which is never before i,
                // so the scan skips the rest of this probe and any searched release window and
                // always moves forward.
                i = releaseIndex;
            }

            // The counts are always overwritten, but the averages only when at least one onset or
            // release was found, so earlier averages survive a run with none.
            ValidOnsets = onsets.Count;
            ValidReleases = releases.Count;
            if (ValidOnsets > 0) AverageOnset = onsets.Average();
            if (ValidReleases > 0) AverageRelease = releases.Average();
        }

        /// <summary>
        /// Null or empty input leaves every figure unchanged; otherwise the work and rest figures
        /// come from StatisticsCalculator, and onset and release figures are left to
        /// NewCalculateOnsetsAndReleases.
        /// </summary>
        public void NewCalculateStatistics(Sample[] emg)
        {
            if (emg == null || emg.Length == 0)
            {
                return;
            }

            var statistics = StatisticsCalculator.Calculate(emg);

            Minimum = statistics.Minimum;
            Peak = statistics.Peak;
            WorkAverage = statistics.WorkAverage;
            WorkAverageDeviation = statistics.WorkAverageDeviation;
            RestAverage = statistics.RestAverage;
            RestAverageDeviation = statistics.RestAverageDeviation;
            WorkMode = statistics.WorkMode;
            RestMode = statistics.RestMode;
            WorkMedian = statistics.WorkMedian;
            RestMedian = statistics.RestMedian;
            WorkPeak = statistics.WorkPeak;
            RestPeak = statistics.RestPeak;
            WorkMinimum = statistics.WorkMinimum;
            RestMinimum = statistics.RestMinimum;
            WorkLowerQuartile = statistics.WorkLowerQuartile;
            RestLowerQuartile = statistics.RestLowerQuartile;
            WorkUpperQuartile = statistics.WorkUpperQuartile;
            RestUpperQuartile = statistics.RestUpperQuartile;
            WorkStandardDeviation = statistics.WorkStandardDeviation;
            RestStandardDeviation = statistics.RestStandardDeviation;
        }

        /// <summary>
        /// Uses the same probe walk and windows as CalculateOnsetsAndReleases. Here onset means
        /// exceeding the first quartile of the samples in the second after the onset window.
        /// Release means dropping below the given releaseThreshold rather than below a fraction of
        /// this probe's data.
        /// </summary>
        public void NewCalculateOnsetsAndReleases(Sample[] emg, double releaseThreshold)
        {
            if (emg == null || emg.Length == 0)
            {
                return;
            }

            var onsets = new List<double>();
            var releases = new List<double>();
            var thresholdSamples = new List<double>();

            for (var i = 0; i < emg.Length; i++)
            {
                // Find a work probe
                if ((emg[i].Type & (SampleType.Prepare | SampleType.Work)) != (SampleType.Prepare | SampleType.Work))
                {
                    continue;
                }

                // Find end of probe
                var j = i;
                while (j < (emg.Length - 1) && (emg[j].Type & SampleType.Work) == SampleType.Work)
                {
                    j++;
                }

                // Check probe length (left and right windows)
                var windowSize = emg[j].Time - emg[i].Time < 2.9 ? 1 : 2;

                // Calculate onset search window
                var onsetStart = (double)emg[i].Time;
                var onsetEnd = onsetStart + windowSize;

                // Calculate release search window
                var releaseStart = (double)emg[j].Time;
                var releaseEnd = releaseStart + windowSize;

                // The list is reused per probe and must be emptied so earlier probes don't shift
                // this probe's quartile.
                thresholdSamples.Clear();

                // Calculate onset threshold
                var onsetThreshold = 0D;
                var onsetThresholdSampleCount = 0;

                for (var sampleIndex = i; sampleIndex < emg.Length; sampleIndex++)
                {
                    if (emg[sampleIndex].Time >= onsetEnd + 1)
                    {
                        break;
                    }

                    onsetThresholdSampleCount++;

                    var sampleType = emg[sampleIndex].Type;

                    // Skip onset and separator samples
                    if ((sampleType & (SampleType.Onset | SampleType.Separator)) != 0)
                    {
                        continue;
                    }

                    // Only use the second after the onset window
                    if (emg[sampleIndex].Time < onsetEnd)
                    {
                        continue;
                    }

                    onsetThreshold += emg[sampleIndex].Value;
                    thresholdSamples.Add(emg[sampleIndex].Value);
                }

                onsetThreshold /= onsetThresholdSampleCount;

                // 1. Quartile of all the samples
                thresholdSamples.RemoveAll(v => double.IsNaN(v) || double.IsInfinity(v));
                thresholdSamples.Sort();
                // The quartile is the sorted value at index Count / 4, rounded down; e.g. 10
                // values take index 2, the third smallest, and no values give a limit of 0.
                var onsetThresholdQ1 = thresholdSamples.Count == 0 ? 0 : thresholdSamples[thresholdSamples.Count / 4];

                var currentIndex = i;

                // Find onset
                while (currentIndex < emg.Length && emg[currentIndex].Time < onsetEnd)
                {
                    var test = emg[currentIndex];

                    if ((test.Type & (SampleType.Onset | SampleType.Separator)) == 0 && test.Value > onsetThresholdQ1)
                    {
                        onsets.Add(test.Time - onsetStart);
                        break;
                    }

                    currentIndex++;
                }

                var releaseIndex = j;

                // Find release
                if ((emg[j].Type & (SampleType.Prepare | SampleType.Release)) == (SampleType.Prepare | SampleType.Release))
                {
                    while (releaseIndex < emg.Length && emg[releaseIndex].Time < releaseEnd)
                    {
                        var test = emg[releaseIndex];

                        // releaseThreshold is a fixed value passed in, the same for every probe.
                        if ((test.Type & (SampleType.Onset | SampleType.Separator)) == 0 && test.Value < releaseThreshold)
                        {
                            releases.Add(test.Time - releaseStart);
                            break;
                        }

                        releaseIndex++;
                    }
                }

                i = releaseIndex;
            }

            ValidOnsets = onsets.Count;
            ValidReleases = releases.Count;
            if (ValidOnsets > 0) AverageOnset = onsets.Average();
            if (ValidReleases > 0) AverageRelease = releases.Average();
        }

        #endregion Statistics
    }
}
