/*
 * Small types the graph controls share: the engine choice, a drawn point that hover picks from,
 * the indicator event data, the device list's event handler, and the vertex buffer contracts the
 * Direct3D and Skia drawing helpers write to.
 */
using System.Windows;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    /// <summary>
    /// The order is the order of GraphSetupView's combo box, which stores the selected index.
    /// </summary>
    public enum GraphEngine
    {
        SkiaSharp,
        GdiHigh,
        GdiLow,
        Direct2D
    }

    /// <summary>
    /// A drawn sample in pixels (Y from the top), with its value and its x before scrolling.
    /// </summary>
    public struct GraphPoint
    {
        public float X;
        public float Y;
        public float Value;
        public float NonOffsetX;
    }

    public class GraphIndicatorEventArgs : RoutedEventArgs
    {
        public GraphIndicator Indicator { get; private set; }
        public Point StartPosition { get; private set; }

        public GraphIndicatorEventArgs(GraphIndicator indicator, Point startPosition, RoutedEvent routedEvent) : base(routedEvent)
        {
            Indicator = indicator;
            StartPosition = startPosition;
        }
    }

    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);

    public interface IVertexBuffer<T> where T : struct
    {
        void Add(T vertex);
    }

    public interface IVertexType
    {
        SlimDX.Direct3D9.VertexElement[] VertexDeclaration { get; }
    }
}
