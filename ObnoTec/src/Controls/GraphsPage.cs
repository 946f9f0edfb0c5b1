/*
 * Lays out a page of sessions: a bold channel heading above a GraphsList of work graphs. In
 * Channel1 mode a second column, headed Channel2, holds its own GraphsList. CreatePages splits a
 * session sequence into pages of at most five. It computes one time range and one amplitude range
 * across all sessions, so every page shares the same axes. It can then apply per-row amplitude
 * overrides taken from GraphsScales.
 */
namespace ObnoTec.Controls
{
    using ObnoTec.Localization;
    using Models;
    using Models.Sessions;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public sealed class GraphsPage : Border
    {
        public GraphsList WorkGraphs { get; private set; }
        /// <summary>
        /// Set only in Channel1 mode and null otherwise, which SetupScales tolerates.
        /// </summary>
        public GraphsList RestGraphs { get; private set; }

        public GraphsPage(double scaleX, double scaleY, int perPage, Session[] sessions, ViewMode viewMode)
        {
            var grid = new Grid();

            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition());

            grid.ColumnDefinitions.Add(new ColumnDefinition());


            // The heading reads Channel2 or Channel1And2 according to the mode; any other mode
            // gets Channel1.
            grid.AddChild(0, 0, new TextBlock() 
            {
                FontSize = 10, 
                FontWeight = FontWeights.Bold, 
                Margin = new Thickness(2), 
                Text = Translate.String(viewMode == ViewMode.ViewChannel2 ? "Channel2" : viewMode == ViewMode.ViewMerged ? "Channel1And2" : "Channel1") 
            });

            grid.AddChild(1, 0, WorkGraphs = CreateGraphsList(scaleX, scaleY, perPage, sessions, viewMode));


            // Channel1 mode shows channel 2 beside channel 1 in its own column, after a 10-pixel
            // spacer column.
            if (viewMode == ViewMode.ViewChannel1)
            {

                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(10) });
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                grid.AddChild(0, 2, new TextBlock() { FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(2), Text = Translate.String("Channel2") });
                grid.AddChild(1, 2, RestGraphs = CreateGraphsList(scaleX, scaleY, perPage, sessions, ViewMode.ViewChannel2));
            }

            this.Child = grid;
        }

        /// <summary>
        /// Always builds exactly count rows. Rows past the last session get an empty Graph and a
        /// null session, so a short last page keeps the same row layout as a full one.
        /// </summary>
        private static GraphsList CreateGraphsList(double scaleX, double scaleY, int count, Session[] sessions, ViewMode viewMode)
        {
            var graphsList = new GraphsList(scaleX, scaleY);

            for (int i=0;i< count; i++)
            {
                var s = i < sessions.Length ? sessions[i] : null;

                var graph = new Graph()
                {
                    Margin = new Thickness(0,10,10,0),
                };

                if(s!=null)
                {
                    // Channel1 and Channel1And2 draw channel 1, and Channel1And2 and Channel2 draw
                    // channel 2, so Channel1And2 overlays both channels in one graph. Each channel
                    // adds its EMG trace and then its threshold trace in the same colour.
                    if(viewMode != ViewMode.ViewChannel2)
                    {
                        graph.AddGraph(scaleX, scaleY, s.Graph.Channel1Emg, new SolidColorBrush(App.Options.WorkColor1), 0.5, null, false);
                        graph.AddGraph(scaleX, scaleY, s.Graph.Channel1Threshold, new SolidColorBrush(App.Options.WorkColor1), 1, null, true);
                    }
                    if(viewMode == ViewMode.ViewMerged || viewMode == ViewMode.ViewChannel2)
                    {
                        graph.AddGraph(scaleX, scaleY, s.Graph.Channel2Emg, new SolidColorBrush(App.Options.WorkColor2), 0.5, null, false);
                        graph.AddGraph(scaleX, scaleY, s.Graph.Channel2Threshold, new SolidColorBrush(App.Options.WorkColor2), 1, null, true);
                    }
                }
                graphsList.AddGraph(graph, s);
            }

            return graphsList.Complete();
        }

        public static IEnumerable<GraphsPage> CreatePages(IEnumerable<WorkRestSession> sessions, ViewMode viewMode, GraphsScales[] scales = null)
        {
            var result = new List<GraphsPage>();

            if (sessions.Count() > 0)
            {

                // Every page gets this many rows. Example: 12 sessions give pages of 5, 5 and 2
                // sessions, the last padded with 3 empty rows; 3 sessions give one page of 3 rows.
                var pickedSessionsCount = Math.Min(5, sessions.Count());

                // The time axis comes from channel 1 EMG in every mode.
                var timeWithMaxValue = sessions.Max(s => s.Graph.Channel1Emg.GetMaxTime());

                // The peak amplitude across all sessions, plus 10% headroom: a peak of 200 gives
                // 220. Channel1 mode takes both channels because its page also shows the channel 2
                // column.
                var valueWithMaxValue = sessions.Max(s =>
                {
                    var g = s.Graph;
                    if (viewMode == ViewMode.ViewMerged || viewMode == ViewMode.ViewChannel1)
                    {
                        return Math.Max(g.Channel1Emg.GetMaxValue(), g.Channel2Emg.GetMaxValue()) * 1.1;
                    }
                    else if(viewMode == ViewMode.ViewChannel2)
                    {
                        return g.Channel2Emg.GetMaxValue() * 1.1;
                    }
                    else
                    {
                        return g.Channel1Emg.GetMaxValue() * 1.1;
                    }
                });

                var skipped = 0;
                int scaleIndex = 0;

                // skipped advances by the page size. With 12 sessions it runs 0, 5, 10 and stops
                // at 15.
                while (skipped < sessions.Count())
                {
                    var page = sessions.Skip(skipped).Take(pickedSessionsCount).ToArray();

                    var scale = new GraphsPage(timeWithMaxValue,
                                               valueWithMaxValue,
                                               pickedSessionsCount,
                                               page,
                                               viewMode);

                    // scales is indexed by page, so it needs an entry for every page, and each
                    // Work and Rest array needs an entry for every row. Shorter arrays throw
                    // IndexOutOfRangeException.
                    if (scales != null)
                    {
                        var x = scales[scaleIndex];

                        SetupScales(scale.RestGraphs, x.Rest);
                        SetupScales(scale.WorkGraphs, x.Work);
                    }

                    result.Add(scale);

                    skipped += pickedSessionsCount;
                    scaleIndex++;
                }
            }

            return result;
        }

        /// <summary>
        /// Row i of the list gets scales[i] as the ScaleY of all its inner graphs.
        /// </summary>
        private static void SetupScales(GraphsList list, double[] scales)
        {
            if(list!=null)
            {
                for(int i=0;i<list.Graphs.Count;i++)
                {
                    var scaleY = scales[i];
                    list.Graphs[i].graphs.ForEach(x => x.ScaleY = scaleY);
                }
            }
        }
    }

    /// <summary>
    /// Per-page amplitude overrides: Work holds one value per row of WorkGraphs, and Rest one value
    /// per row of RestGraphs.
    /// </summary>
    public class GraphsScales
    {
        public double[] Work;
        public double[] Rest;
    }
}
