/*
 * Carries the point of a drawing action as a routed event argument, settable only by the
 * constructor.
 */
using System.Windows;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    public class DrawEventArgs : RoutedEventArgs
    {
        public Point Point { get; private set; }

        public DrawEventArgs(Point point, RoutedEvent routedEvent) : base(routedEvent)
        {
            this.Point = point;
        }
    }
}
