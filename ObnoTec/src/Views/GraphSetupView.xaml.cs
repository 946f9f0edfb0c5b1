/*
 * Lets the user choose a graph engine, saves the choice in App.Options.GraphEngine and shows only
 * that engine's description. The combo box index, the order of the descriptions array and the
 * GraphEngine values must all line up.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTec.Controls;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for GraphSetupView.xaml
    /// </summary>
    public partial class GraphSetupView : Window
    {
        TextBlock[] descriptions;
        /// <summary>
        /// Stays false until Window_Loaded_1 has selected the saved engine, so that selection isn't
        /// written back as a new choice.
        /// </summary>
        bool initialized;

        public GraphSetupView()
        {
            InitializeComponent();
            descriptions = new TextBlock[] { skiasharpdesc, gdihighdesc, gdilowdesc, dxdesc };
            engine_SelectionChanged_1(null, null);
        }

        private void Window_Loaded_1(object sender, RoutedEventArgs e)
        {
            engine.SelectedIndex = (int)App.Options.GraphEngine;
            initialized = true;
        }

        private void engine_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            // This guards calls made before the constructor has built the array.
            if (descriptions != null)
            {
                foreach (TextBlock block in descriptions)
                    block.Visibility = Visibility.Collapsed;

                if (engine.SelectedIndex >= 0)
                    descriptions[engine.SelectedIndex].Visibility = Visibility.Visible;

                if (initialized && engine.SelectedIndex != -1)
                    App.Options.GraphEngine = (GraphEngine) engine.SelectedIndex;
            }
        }
    }
}
