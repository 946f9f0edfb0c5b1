/*
 * Rebuilds the content each time Session changes. A table grid is created for the session's
 * runtime type, and each of its child column grids is moved into a StackPanel, with an expander in
 * the first row of each. The two expander handlers hide or restore every row after the first, so
 * the header row stays visible while the rest folds away.
 */
namespace ObnoTec.Controls
{
    using Models;
    using ObnoTec.Controls.SessionTables;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Shows the table columns of a session stacked vertically, each one collapsible with an expander.
    /// </summary>
    public class SessionTableContainer : ContentControl
    {
        public Session Session
        {
            get { return (Session)this.GetValue(SessionProperty); }
            set { this.SetValue(SessionProperty, value); }
        }

        public static readonly DependencyProperty SessionProperty = DependencyProperty.Register("Session", typeof(Session), typeof(SessionTableContainer), new UIPropertyMetadata(null, SessionChangedCallback));

        private static void SessionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var container = d as SessionTableContainer;

            if (container.Session != null)
            {
                var grid = SessionTable.CreateTableForType(container.Session.GetType()).CreateControlTable(container.Session);

                // The children are copied to an array first because the loop removes them from the
                // grid. An element must leave its old parent before it can join the StackPanel.
                var columns = grid.Children.Cast<UIElement>().ToArray();

                var stack = new StackPanel();

                for (int i = 0; i < columns.Length; i++)
                {
                    var child = columns[i];

                    grid.Children.Remove(child);
                    stack.Children.Add(child);

                    // Each child must be a Grid whose second child is a Border; any other shape
                    // fails on the cast. The Border is indented 22 pixels to leave room for the
                    // expander.
                    var parent = child as Grid;
                    (parent.Children[1] as Border).Margin = new Thickness(22, 0, 0, 0);

                    var expander = new Expander() { Margin = new Thickness(2, 1, 2, 1) };


                    // This is set before the handlers are attached, so setting the initial state
                    // does not run them.
                    expander.IsExpanded = true;
                    expander.Expanded += expander_Expanded;
                    expander.Collapsed += expander_Collapsed;

                    parent.AddChild(0, 0, expander);
                }

                container.Content = stack;
            }
            else
            {
                container.Content = null;
            }
        }

        private static void expander_Collapsed(object sender, RoutedEventArgs e)
        {
            var exp = sender as Expander;
            var grid = exp.Parent as Grid;

            // Row 0 holds the expander; every later row collapses to zero height.
            var tick = grid.RowDefinitions.Skip(1);

            foreach (var t in tick)
            {
                t.Height = new GridLength(0);
            }
        }

        private static void expander_Expanded(object sender, RoutedEventArgs e)
        {
            var exp = sender as Expander;
            var grid = exp.Parent as Grid;

            var tick = grid.RowDefinitions.Skip(1);

            foreach (var t in tick)
            {
                // Auto restores the rows to the height of their content.
                t.Height = GridLength.Auto;
            }
        }

    }
}
