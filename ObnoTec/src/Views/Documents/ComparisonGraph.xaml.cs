/*
 * Work, rest and onset averages of each progress report session side by side, one graph per
 * channel.
 */
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class ComparisonGraph : UserControl
    {
        public ComparisonGraph()
        {
            InitializeComponent();
        }

        public ComparisonGraph(IEnumerable<WorkRestSession> sessions, bool hasTwoChannels) : this()
        {
            Add(graph1, sessions.Select(s => s.Channel1).ToArray());
            if (hasTwoChannels)
            {
                Add(graph2, sessions.Select(s => s.Channel2).ToArray());
            }
            else
            {
                graph2.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Each bar's scale is 1.5 times the largest value of its kind, leaving room for the labels.
        /// </summary>
        private static void Add(Controls.Graph graph, WorkRestChannel[] entries)
        {
            Func<Func<WorkRestChannel, double>, double> scale = f => Math.Max(1, entries.Select(f).DefaultIfEmpty().Max() * 1.5);
            graph.AddComparison(entries.Length, scale(e => e.WorkAverage), scale(e => e.RestAverage), scale(e => e.AverageOnset), entries);
        }
    }
}
