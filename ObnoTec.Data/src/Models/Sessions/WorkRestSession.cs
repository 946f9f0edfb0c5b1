/*
 * Holds two work/rest channels together with the session's settings and fills them from a graph's
 * EMG arrays. CalculateStatistics runs each channel's own calculation. NewCalculateStatistics,
 * skipped for a null graph, sets the statistics first and then onsets and releases, passing the
 * session's ReleaseThreshold to both channels.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;
using System;

namespace ObnoTec.Models.Sessions
{
    public class WorkRestSession : Session
    {
        [Jagged]
        public WorkRestChannel Channel1 { get; set; }

        [Jagged]
        public WorkRestChannel Channel2 { get; set; }

        public TimeSpan WorkTime { get; set; }
        public TimeSpan RestTime { get; set; }
        public int Trials { get; set; }
        public int QualityOfLifeFactor { get; set; }
        public double Force { get; set; }
        public double Angle { get; set; }
        public double ReleaseThreshold { get; set; }

        public WorkRestSession()
        {
            Channel1 = new WorkRestChannel();
            Channel2 = new WorkRestChannel();
        }

        public override void CalculateStatistics(Graph graph)
        {
            Channel1.CalculateStatistics(graph.Channel1Emg);
            Channel2.CalculateStatistics(graph.Channel2Emg);
        }

        public override void NewCalculateStatistics(Graph graph)
        {
            if (graph == null)
            {
                return;
            }

            Channel1.NewCalculateStatistics(graph.Channel1Emg);
            Channel2.NewCalculateStatistics(graph.Channel2Emg);

            // This pass writes only the onset and release counts and averages, which the
            // statistics pass above leaves untouched, so together the two passes fill the channel.
            Channel1.NewCalculateOnsetsAndReleases(graph.Channel1Emg, ReleaseThreshold);
            Channel2.NewCalculateOnsetsAndReleases(graph.Channel2Emg, ReleaseThreshold);
        }
    }
}
