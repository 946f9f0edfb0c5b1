/*
 * Holds the summary figures of one device channel, all settable, with the unit starting as µV. The
 * two deviation percentages are derived as 100 × deviation / average, or 0 when the average is 0
 * so nothing divides by zero; e.g. an average of 50 with a deviation of 5 gives 10.
 */
namespace ObnoTec.Models.Channels
{
    public class DeviceChannel : IPacketable
    {
        public DeviceChannel()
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
        public double AverageThreshold { get; set; }
        public string Unit { get; set; }
    }
}
