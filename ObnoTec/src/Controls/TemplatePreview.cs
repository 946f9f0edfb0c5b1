/*
 * Draws a thumbnail of a sample curve stretched to fill the element, with no trials or zoom. Times
 * are divided by the last sample's time and values by the largest value, so any curve spans the
 * full width and height. Only reassigning a property triggers a redraw; edits inside the bound
 * list are not observed here.
 */
using ObnoTec.Models;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ObnoTec;

namespace ObnoTec.Controls
{
    public class TemplatePreview : FrameworkElement
    {
        public static readonly DependencyProperty SamplesProperty =
            DependencyProperty.Register(
                    nameof(Samples),
                    typeof(IList<Sample>),
                    typeof(TemplatePreview),
                    new UIPropertyMetadata(null, PropertyChangedCallback));

        public IList<Sample> Samples
        {
            get => (IList<Sample>)GetValue(SamplesProperty);
            set => SetValue(SamplesProperty, value);
        }

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register(
                    nameof(Thickness),
                    typeof(double),
                    typeof(TemplatePreview),
                    new UIPropertyMetadata(30.0, PropertyChangedCallback));

        public double Thickness
        {
            get => (double)GetValue(ThicknessProperty);
            set => SetValue(ThicknessProperty, value);
        }

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(
                    nameof(Color),
                    typeof(Color),
                    typeof(TemplatePreview),
                    new UIPropertyMetadata(Colors.Yellow, PropertyChangedCallback));

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            IList<Sample> samples = this.Samples;
            if (samples == null || samples.Count == 0)
            {
                return;
            }

            // The pen is half of Thickness, and the stroke is inset by half the pen width on each
            // side. With Thickness 30 the pen is 15, the drawing area shrinks by 15 and every
            // point shifts by 7.5, so the stroke stays inside the bounds.
            double thickness = Thickness / 2.0;
            double w = ActualWidth - thickness;
            double h = ActualHeight - thickness;
            // Treats the last sample as the latest in time, which holds for lists built by
            // TemplateCanvas.TryAddSample.
            double maxt = Samples.Last().Time;
            double maxv = Samples.Max(s => s.Value);
            if (maxt == 0) { maxt = 1; }
            if (maxv == 0) { maxv = 1; }

            var pen = new Pen(new SolidColorBrush(this.Color), thickness);
            thickness = thickness / 2;

            var graphic = new StreamGeometry();
            using (StreamGeometryContext ctx = graphic.Open())
            {
                Sample sample = samples[0];

                // Y is flipped so that larger values sit higher; the largest value touches the top
                // inset.
                ctx.BeginFigure(new Point(thickness + sample.Time * w / maxt, h + thickness - sample.Value * h / maxv), false, false);

                for (int i = 0; i < samples.Count; i++)
                {
                    sample = samples[i];
                    ctx.LineTo(new Point(thickness + sample.Time * w / maxt, h + thickness - sample.Value * h / maxv), true, true);
                }
            }

            drawingContext.DrawGeometry(null, pen, graphic);
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TemplatePreview).InvalidateVisual();
        }
    }
}
