/*
 * Routed event data carrying a graph indicator view model and the mouse button event that came
 * with it.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
    public class IndicatorEventArgs : RoutedEventArgs
    {
        public GraphIndicatorViewModel Indicator { get; set; }
        public MouseButtonEventArgs Mouse { get; set; }
    }
}
