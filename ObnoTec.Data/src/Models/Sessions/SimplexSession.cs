/*
 * Stores summary figures of a Simplex session: work and rest averages, peaks, onsets and releases,
 * and threshold. Unit starts as "µV". No CalculateStatistics override is present, so the base
 * version throws NotSupportedException.
 */
using System.ComponentModel.DataAnnotations;

namespace ObnoTec.Models.Sessions {
    public class SimplexSession : Session {

        public double WorkAverage { get; set; }
        public double WorkAverageDeviation { get; set; }
        public double Peak { get; set; }
        public double AverageOnset { get; set; }
        public double ValidOnsets { get; set; }

        public double RestAverage { get; set; }
        public double RestAverageDeviation { get; set; }
        public double Minimum { get; set; }
        public double AverageRelease { get; set; }
        public double ValidReleases { get; set; }

        public double AverageThreshold { get; set; }
        public int SessionCount { get; set; }
        public string Unit { get; set; } = "µV";
    }
}
