/*
 * Holds two template channels and fills them from a graph. CalculateStatistics compares each
 * channel's EMG with its template. NewCalculateStatistics instead scores them against the graph
 * settings' template line width and returns early for a null graph. The explicit interface members
 * expose both channels as OpenDisplayChannel.
 */
using ObnoTec.Data;
using ObnoTec.Models.Channels;

namespace ObnoTec.Models.Sessions
{
    public class TemplatesSession : Session, IOpenDisplaySession
    {
        [Jagged]
        public TemplatesChannel Channel1 { get; set; }

        [Jagged]
        public TemplatesChannel Channel2 { get; set; }

        public TemplatesSession()
        {
            Channel1 = new TemplatesChannel();
            Channel2 = new TemplatesChannel();
        }

        public override void CalculateStatistics(Graph graph)
        {
            Channel1.CalculateStatistics(graph.Channel1Emg, graph.Channel1Template);
            Channel2.CalculateStatistics(graph.Channel2Emg, graph.Channel2Template);
        }

        public override void NewCalculateStatistics(Graph graph)
        {
            if (graph == null)
            {
                return;
            }

            Channel1.NewCalculateStatistics(graph.Channel1Emg, graph.Channel1Template, graph.Settings.TemplateLineWidth);
            Channel2.NewCalculateStatistics(graph.Channel2Emg, graph.Channel2Template, graph.Settings.TemplateLineWidth);
        }

        OpenDisplayChannel IOpenDisplaySession.Channel1 => Channel1;
        OpenDisplayChannel IOpenDisplaySession.Channel2 => Channel2;
    }
}
