/*
 * Holds the threshold and work figures of one channel; the read-only aliases expose them under the
 * names DeviceChannel uses, such as WorkAverage and Peak. WorkRatio is AvgWork as a truncated
 * integer percent of MaxWork; e.g. 45 over 60 gives 75.
 */
namespace ObnoTec.Models.Channels
{
    public class RalveTroChannel : IPacketable
    {
        public RalveTroChannel()
        {
            Unit = "µV";
        }

        public double MaxThrs { get; set; }
        public double MinThrs { get; set; }
        public double AvgThrs { get; set; }
        public double MaxWork { get; set; }
        public double AvgWork { get; set; }
        public double AvgBaseline { get; set; }
        public int TimeAboveThreshold { get; set; }
        public string Unit { get; set; }
        public int WorkRatio => MaxWork == 0 ? 0 : (int)(AvgWork * 100 / MaxWork);

        public double WorkAverage => AvgWork;

        public double Peak => MaxWork;

        public double AverageThreshold => AvgThrs;

        public double MinThreshold => MinThrs;

        public double MaxThreshold => MaxThrs;
    }
}
