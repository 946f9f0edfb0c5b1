/*
 * Holds the EMG statistics of one channel. Minimum, Peak, Average and Unit are plain properties.
 * The [Ignore]-marked ones are either filled by NewCalculateStatistics or derived from other
 * properties. CalculateStatistics fills only the three basic figures. NewCalculateStatistics
 * copies those figures plus median, quartiles, standard deviation, power and mode from
 * StatisticsCalculator. Both methods are virtual, and derived channels build on them.
 */
using ObnoTec.Data;
using System;
using System.Linq;

namespace ObnoTec.Models.Channels
{
    public class OpenDisplayChannel : IPacketable
    {
        public OpenDisplayChannel()
        {
            Unit = "µV";
        }

        public double Minimum { get; set; }
        public double Peak { get; set; }
        public double Average { get; set; }
        public string Unit { get; set; }

        [Ignore]
        public double Range => Peak - Minimum;
        [Ignore]
        public double Median { get; set; }
        [Ignore]
        public double DeviationPercent { get; set; }
        [Ignore]
        public double LowerQuartile { get; set; }
        [Ignore]
        public double UpperQuartile { get; set; }
        [Ignore]
        public double InterQuartileRange => UpperQuartile - LowerQuartile;
        [Ignore]
        public double StandardDeviation { get; set; }
        /// <summary>
        /// Ratios fall back to 0 when their divisor is 0; e.g. a standard deviation of 5 over an
        /// average of 20 gives 0.25.
        /// </summary>
        [Ignore]
        public double SDByAverage => Average == 0 ? 0 : StandardDeviation / Average;
        [Ignore]
        public double IQRByAverage => Average == 0 ? 0 : InterQuartileRange / Average;
        [Ignore]
        public double IQRByMedian => Median == 0 ? 0 : InterQuartileRange / Median;
        [Ignore]
        public double Power { get; set; }
        [Ignore]
        public double Mode { get; set; }
        /// <summary>
        /// Average relative to Peak, or 0 when Peak is 0; e.g. 30 over 60 gives 0.5.
        /// </summary>
        [Ignore]
        public double Mvc => Peak == 0 ? 0 : Average / Peak;

        public virtual void CalculateStatistics(Sample[] emg)
        {
            // Null or empty input resets the three basic figures to 0 rather than letting Average,
            // Max and Min throw on an empty sequence.
            if (emg == null || emg.Length == 0)
            {
                Average = 0;
                Peak = 0;
                Minimum = 0;
                return;
            }

            Average = emg.Average(s => s.Value);
            Peak = emg.Max(s => s.Value);
            Minimum = emg.Min(s => s.Value);
        }

        public virtual void NewCalculateStatistics(Sample[] emg)
        {
            // Unlike CalculateStatistics, null or empty input leaves every figure unchanged here.
            if (emg == null || emg.Length == 0)
            {
                return;
            }

            var statistics = StatisticsCalculator.Calculate(emg);

            Minimum = statistics.Minimum;
            Peak = statistics.Peak;
            Average = statistics.Average;
            Median = statistics.Median;
            DeviationPercent = statistics.DeviationPercent;
            LowerQuartile = statistics.LowerQuartile;
            UpperQuartile = statistics.UpperQuartile;
            StandardDeviation = statistics.StandardDeviation;
            Power = statistics.Power;
            Mode = statistics.Mode;
        }
    }
}
