/*
 * The box a graph shows for the chosen marker or artifact: its comment, times, the statistics of
 * each channel, and Delete and Close.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class GraphMarkerView : UserControl
    {
        public GraphMarkerView()
        {
            InitializeComponent();
        }
    }
}
