/*
 * Carries a graph marker as a routed event argument; the marker is set only by the constructor.
 */
using System.Windows;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    public class MarkerEventArgs : RoutedEventArgs
    {
        public GraphMarker Marker { get; private set; }
        public MarkerEventArgs(GraphMarker marker, RoutedEvent routedEvent) : base(routedEvent)
        {
            this.Marker = marker;
        }
    }
}
