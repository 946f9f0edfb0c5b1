/*
 * Builds a bordered grid of session graphs stacked in rows. Each row has a vertical µV scale bar
 * in a 30-pixel left column and the graph in the star-sized right column, and a 15-pixel bottom
 * row holds a horizontal seconds scale bar. The full constructor builds the whole layout at once
 * from sessions and two sample selectors. The incremental path is the two-argument constructor,
 * then one AddGraph call per row, then Complete, which attaches the grid and ends the build. The
 * Graphs list keeps the added rows in order, so callers can address each row's graph by index.
 */
namespace ObnoTec.Controls
{
    using ObnoTec.Localization;
    using ObnoTec.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public sealed class GraphsList : Border
    {
        /// <summary>
        /// The grid being filled. Complete sets it to null, so calling AddGraph or Complete again
        /// afterwards fails with a NullReferenceException.
        /// </summary>
        private Grid grid;
        private double scaleX;
        private double scaleY;

        /// <summary>
        /// Filled only by AddGraph, in call order, so entry i is the graph of row i.
        /// </summary>
        public readonly List<Graph> Graphs = new List<Graph>();

        public GraphsList(double scaleX, double scaleY)
        {
            this.scaleX = scaleX;
            this.scaleY = scaleY;
            this.grid = new Grid();
        }

        public GraphsList(double scaleX, double scaleY, int count, Session[] sessions, Func<Session, Sample[]> samplesFunc, Func<Session, Sample[]> thresholdsFunc, Color color)
        {
            this.grid = new Grid();

            // Each array holds one entry per session, with null where the selector returned null.
            var samplesArray = GetSampleArrays(sessions, samplesFunc);
            var thresholdArray = GetSampleArrays(sessions, thresholdsFunc);

            for (int i = 0; i < count; i++)
            {
                // Example: with count 5 and 3 sessions, rows 3 and 4 find no entry, so each gets
                // an empty Graph and no label.
                var samples = samplesArray.Length > i ? samplesArray[i] : null;
                var thresholds = thresholdArray.Length > i ? thresholdArray[i] : null;

                this.grid.RowDefinitions.Add(new RowDefinition());

                var scaleBar = new ScaleBar()
                {
                    Minimum = 0,
                    Maximum = scaleY,
                    Value = scaleY,
                    Orientation = Orientation.Vertical,
                    SmallChange = 10,
                    LargeChange = 20,
                    Units = "µV",
                    Margin = new Thickness(2, 10, 0, 0),
                    FontSize = 10,
                    IsEnabled = false,
                };

                this.grid.AddChild(i, 0, scaleBar);

                var graph = new Graph()
                {
                    Margin = new Thickness(0, 10, 10, 0),
                };

                if (samples != null)
                {
                    graph.AddGraph(scaleX, scaleY, samples, new SolidColorBrush(color), 0.5, null, false);
                }

                if (thresholds != null)
                {
                    graph.AddGraph(scaleX, scaleY, thresholds, new SolidColorBrush(color), 1, null, true);
                }

                this.grid.AddChild(i, 1, graph);

                // The label shares the graph's cell and sits over its top-left corner; rows past
                // the last session get none.
                if(i < sessions.Length)
                {
                    var s = sessions[i];
                    this.grid.AddChild(i, 1, new TextBlock()
                    {
                        FontSize = 10,
                        Text = string.Format("{0:g} {1}:- {2}", s.Date, Translate.String("Condition"), Translate.String(App.GetCondition(s.ConditionId))),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(5, 2, 0, 0)
                    });
                }
            }

            // The loop added count rows, so this fixed-height row has index count and takes the
            // horizontal scale bar placed below.
            this.grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(15) });
            this.grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(30) });
            this.grid.ColumnDefinitions.Add(new ColumnDefinition());

            var scaleBarX = new ScaleBar()
            {
                Minimum = 0,
                Maximum = scaleX,
                Value = scaleX,
                Orientation = Orientation.Horizontal,
                SmallChange = 10,
                LargeChange = 50,
                Units = "sec",
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 10,
                IsEnabled = false,
            };

            this.grid.AddChild(count, 1, scaleBarX);

            this.Child = this.grid;
            this.BorderBrush = Brushes.Black;
            this.BorderThickness = new Thickness(1);
        }

        #region Data

        /// <summary>
        /// Applies the selector to each session and copies every non-null result with ToArray. Null
        /// entries are kept so the result stays index-aligned with the sessions.
        /// </summary>
        private static Sample[][] GetSampleArrays(IEnumerable<Session> sessions, Func<Session, Sample[]> pathFunc)
        {
            return sessions.Select(s =>
            {
                var g = pathFunc(s);
                if (g != null)
                {
                    return g.ToArray();
                }
                return null;
            }).ToArray();
        }

        /// <summary>
        /// Appends one row. RowDefinitions.Count is read as the new row's index before the
        /// definition is added at the end, so every element from this call lands in the same row.
        /// The first call uses row 0, after which the count becomes 1 for the next call.
        /// </summary>
        public void AddGraph(Graph graph, Session session)
        {
            this.Graphs.Add(graph);

            // Unlike the bars built by the full constructor, this bar stays enabled so the user
            // can rescale the row.
            var scaleBar = new ScaleBar()
            {
                Minimum = 0,
                Maximum = this.scaleY,
                Value = this.scaleY,
                Orientation = Orientation.Vertical,
                SmallChange = 10,
                LargeChange = 20,
                Units = "µV",
                Margin = new Thickness(2, 10, 0, 0),
                FontSize = 10,
            };

            this.grid.AddChild(this.grid.RowDefinitions.Count, 0, scaleBar);

            // Moving the bar sets ScaleY on every inner graph of this row and redraws it.
            scaleBar.ValueChanged += (sender, e) =>
            {
                graph.graphs.ForEach(g => g.ScaleY = scaleBar.Value);
                graph.InvalidateVisual();
            };

            this.grid.AddChild(this.grid.RowDefinitions.Count, 1, graph);

            // A null session, as given for padding rows, leaves the graph without a date and
            // condition label.
            if (session != null)
            {
                this.grid.AddChild(this.grid.RowDefinitions.Count, 1, new TextBlock()
                {
                    FontSize = 10,
                    Text = string.Format("{0:dd-MM-yyyy} {1}:- {2}", session.Date, Translate.String("Condition"), Translate.String(App.GetCondition(session.ConditionId))),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(5, 2, 0, 0),
                });
            }

            this.grid.RowDefinitions.Add(new RowDefinition());
        }

        /// <summary>
        /// Closes an incremental build. It must follow the last AddGraph call and may run only
        /// once.
        /// </summary>
        public GraphsList Complete()
        {
            this.grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(15) });
            this.grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(30) });
            this.grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Count - 1 is the fixed row added just above, which lies below all graph rows.
            this.grid.AddChild(this.grid.RowDefinitions.Count - 1, 1, new ScaleBar()
            {
                Minimum = 0,
                Maximum = this.scaleX,
                Value = this.scaleX,
                Orientation = Orientation.Horizontal,
                SmallChange = 10,
                LargeChange = 50,
                Units = "sec",
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 10,
                IsEnabled = false
            });

            this.Child = this.grid;
            this.BorderBrush = Brushes.Black;
            this.BorderThickness = new Thickness(1);
            // Dropping the reference ends the build; the grid lives on as this Border's Child.
            this.grid = null;

            return this;
        }

        #endregion

    }
}
