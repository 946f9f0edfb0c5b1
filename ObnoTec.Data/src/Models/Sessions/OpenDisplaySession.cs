/*
 * Session record for open-display use, with two OpenDisplayChannel objects. Each statistics method
 * hands the matching Graph EMG array to its channel. NewCalculateStatistics returns early on a
 * null graph, while CalculateStatistics uses graph directly.
 */
using ObnoTec.Data;

namespace ObnoTec.Models.Sessions {
    public class OpenDisplaySession : Session, IOpenDisplaySession {
        [Jagged] public Channels.OpenDisplayChannel Channel1 { get; set; }
        [Jagged] public Channels.OpenDisplayChannel Channel2 { get; set; }

        public OpenDisplaySession() {
            Channel1 = new Channels.OpenDisplayChannel();
            Channel2 = new Channels.OpenDisplayChannel();
        }

        public override void CalculateStatistics(Graph graph) {
            Channel1.CalculateStatistics(graph.Channel1Emg);
            Channel2.CalculateStatistics(graph.Channel2Emg);
        }

        /// <summary>
        /// A null graph leaves both channels as they are. Otherwise each channel gets its own EMG
        /// array, which may itself be null.
        /// </summary>
        public override void NewCalculateStatistics(Graph graph)
        {
            if (graph == null)
            {
                return;
            }
            Channel1.NewCalculateStatistics(graph.Channel1Emg);
            Channel2.NewCalculateStatistics(graph.Channel2Emg);
        }
    }
}
