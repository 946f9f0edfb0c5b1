/*
 * The printed graph of a reviewed session: patient, session and date, then each EMG channel with
 * its threshold, over the whole session time.
 */
using ObnoTec.Models;
using ObnoTec.ViewModels;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class GraphDocument : UserControl
    {
        public GraphDocument()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the caption, then always draws channel 1; channel 2 is drawn only when the graph
        /// has more channels, and otherwise its graph is collapsed so it takes no space.
        /// </summary>
        public GraphDocument(Session session, GraphViewModel graph) : this()
        {
            caption.Text = $"{session.Patient?.FullName} {session.Number} {session.Date}";
            Add(graph1, graph.Channel1.Samples, graph.Threshold1, graph.ScaleY);
            if (graph.HasMoreChannels)
            {
                Add(graph2, graph.Channel2.Samples, graph.Threshold2, graph.ScaleY2);
            }
            else
            {
                graph2.Visibility = Visibility.Collapsed;
            }
        }

        private static void Add(Controls.Graph graph, IList<Sample> samples, IList<Sample> threshold, double scaleY)
        {
            // With no samples nothing is drawn, not even the threshold.
            if (samples.Count > 0)
            {
                // The last sample's time sets the x scale, so samples ending at time 120 give a
                // scale of 120.
                var scaleX = samples[samples.Count - 1].Time;
                graph.AddGraph(scaleX, scaleY, samples.ToArray(), Brushes.Green);
                // An empty threshold list is passed as null; a threshold is drawn in red with the
                // same scales as the green samples.
                graph.AddGraph(scaleX, scaleY, threshold.Count > 0 ? threshold.ToArray() : null, Brushes.Red, isThreshold: true);
            }
        }
    }
}
