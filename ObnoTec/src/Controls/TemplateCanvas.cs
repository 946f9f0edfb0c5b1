/*
 * Lets the user draw a target curve with the mouse and paints it once per trial, side by side.
 * Mouse input goes through TryAddSample into the bound Samples list, which holds each point as a
 * time and value from 0 to 1. List edits invalidate the visual, and OnRender then redraws the
 * whole curve from the list. Drawing starts only while CanDraw is true, and mouse capture keeps a
 * drag going until the button is released or the pointer leaves.
 */
using ObnoTec.Models;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTec;

namespace ObnoTec.Controls
{
    public class TemplateCanvas : Control
    {
        /// <summary>
        /// Changing this property moves the CollectionChanged subscription from the old list to the
        /// new one, so edits made in place redraw the canvas. A list without
        /// INotifyCollectionChanged redraws only when the property itself is reassigned.
        /// </summary>
        public static readonly DependencyProperty SamplesProperty =
            DependencyProperty.Register(
                    nameof(Samples),
                    typeof(IList<Sample>),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Samples
        {
            get => (IList<Sample>)GetValue(SamplesProperty);
            set => SetValue(SamplesProperty, value);
        }

        public static readonly DependencyProperty ColorProperty =
            DependencyProperty.Register(
                    nameof(Color),
                    typeof(Color),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(Colors.Yellow, PropertyChangedCallback));

        public Color Color
        {
            get => (Color)GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public static readonly DependencyProperty TemplateThicknessProperty =
            DependencyProperty.Register(
                    nameof(TemplateThickness),
                    typeof(double),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(5.0, PropertyChangedCallback));

        public double TemplateThickness
        {
            get => (double)GetValue(TemplateThicknessProperty);
            set => SetValue(TemplateThicknessProperty, value);
        }

        /// <summary>
        /// This property has no change callback: it only gates the mouse handlers and never affects
        /// what is rendered.
        /// </summary>
        public static readonly DependencyProperty CanDrawProperty =
            DependencyProperty.Register(
                    nameof(CanDraw),
                    typeof(bool),
                    typeof(TemplateCanvas),
                    new PropertyMetadata(false));

        public bool CanDraw
        {
            get => (bool)GetValue(CanDrawProperty);
            set => SetValue(CanDrawProperty, value);
        }

        /// <summary>
        /// Vertical zoom: a value is drawn at Value / ScaleY of the control's height. A ScaleY of
        /// 0.5 doubles the height, and values above ScaleY fall outside the clipped area.
        /// </summary>
        public static readonly DependencyProperty ScaleYProperty =
            DependencyProperty.Register(
                    nameof(ScaleY),
                    typeof(double),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(1.0, PropertyChangedCallback));

        public double ScaleY
        {
            get => (double)GetValue(ScaleYProperty);
            set => SetValue(ScaleYProperty, value);
        }

        /// <summary>
        /// Sample times are divided by this before they are mapped into a trial's slot. A value
        /// below 1 stretches the curve, and times beyond ScaleX spill into the next slot.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register(
                    nameof(ScaleX),
                    typeof(double),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(1.0, PropertyChangedCallback));

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        public static readonly DependencyProperty TrialsProperty =
            DependencyProperty.Register(
                    nameof(Trials),
                    typeof(int),
                    typeof(TemplateCanvas),
                    new UIPropertyMetadata(1, PropertyChangedCallback));

        public int Trials
        {
            get => (int)GetValue(TrialsProperty);
            set => SetValue(TrialsProperty, value);
        }

        public TemplateCanvas()
        {
            // Clipping keeps strokes from values above ScaleY or times past ScaleX inside the
            // control's bounds.
            ClipToBounds = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (CanDraw)
            {
                TryAddSample(e.GetPosition(this));
                // Capture makes OnMouseMove keep adding samples for the rest of the drag; the move
                // and leave handlers test IsMouseCaptured.
                CaptureMouse();
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (CanDraw)
            {
                ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Leaving during a drag records the exit point, which TryAddSample clamps to the nearest
        /// edge, and then ends the drag.
        /// </summary>
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (IsMouseCaptured)
            {
                TryAddSample(e.GetPosition(this));
                ReleaseMouseCapture();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured)
            {
                TryAddSample(e.GetPosition(this));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            IList<Sample> samples = this.Samples;
            double w = ActualWidth;
            double h = ActualHeight;
            double px = this.ScaleX;
            double py = 1.0 / this.ScaleY;
            int trials = this.Trials;
            // Pen width scales with the control's height, taking 500 px as the reference: the
            // default of 5 at a height of 250 gives 2.5.
            double thickness = this.TemplateThickness * h / 500;

            // Filling the rectangle here also makes empty areas hit-testable, so clicks there
            // reach the mouse handlers.
            if (Background != null)
            {
                drawingContext.DrawRectangle(Background, null, new Rect(0, 0, w, h));
            }

            if (trials > 0 && samples != null && samples.Count > 0)
            {
                var pen = new Pen(new SolidColorBrush(this.Color), thickness);
                pen.StartLineCap = PenLineCap.Round;
                pen.EndLineCap = PenLineCap.Round;
                var graphic = new StreamGeometry();
                using (StreamGeometryContext ctx = graphic.Open())
                {
                    // Each trial gets an equal slot. With w 600, 3 trials and ScaleX 1, a sample
                    // at time 0.5 lands at x 100, 300 and 500. Stored times are fractions of the
                    // full width, so with several trials each copy is narrower than the stroke
                    // drawn.
                    double cntrlwidth = w / trials;

                    for (int n = 0; n < trials; n++)
                    {
                        Sample sample = samples[0];

                        // Only the first slot begins the figure. Each later slot is joined by a
                        // LineTo from the previous slot's last point, so all trials form one open,
                        // unfilled stroke.
                        if (n == 0)
                        {
                            ctx.BeginFigure(new Point((sample.Time / px) * cntrlwidth + cntrlwidth * n, h - sample.Value * py * h), false, false);
                        }
                        else
                        {
                            ctx.LineTo(new Point((sample.Time / px) * cntrlwidth + cntrlwidth * n, h - sample.Value * py * h), true, true);
                        }

                        if (samples.Count == 1)
                        {
                            //render very small line cos starting and ending point are the same.
                            ctx.LineTo(new Point((sample.Time / px) * cntrlwidth + 1 + cntrlwidth * n, h - sample.Value * py * h + 1), true, true);
                        }

                        for (int i = 1; i < samples.Count; i++)
                        {
                            sample = samples[i];
                            ctx.LineTo(new Point((sample.Time / px) * cntrlwidth + cntrlwidth * n, h - sample.Value * py * h), true, true);
                        }
                    }
                }

                drawingContext.DrawGeometry(null, pen, graphic);
            }
        }

        /// <summary>
        /// Maps a pointer position to time X / width and value 1 - Y / height, so the top edge is
        /// 1. Both are clamped to 0–1, and nothing happens when no list is bound.
        /// </summary>
        private void TryAddSample(Point position)
        {
            double w = this.ActualWidth;
            double h = this.ActualHeight;
            IList<Sample> samples = this.Samples;
            if (samples != null)
            {
                double time = MathHelper.Clamp(position.X / w, 0, 1);
                double value = MathHelper.Clamp(1.0 - position.Y / h, 0, 1);

                // Dropping every trailing sample at or after the new time keeps times strictly
                // increasing, so dragging backwards erases. With times 0.2, 0.4 and 0.5, a point
                // at 0.35 leaves 0.2 and 0.35. Each removal and the add are separate list changes.
                while (samples.Count > 0 && samples.Last().Time >= time)
                {
                    samples.RemoveAt(samples.Count - 1);
                }

                samples.Add(new Sample(time, value));
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        private static void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TemplateCanvas).InvalidateVisual();
        }

        /// <summary>
        /// Unhooking the old list matters: without it, a replaced list would keep this canvas alive
        /// and keep triggering redraws.
        /// </summary>
        private static void CollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TemplateCanvas canvas = d as TemplateCanvas;
            var oldCollection = e.OldValue as INotifyCollectionChanged;
            var newCollection = e.NewValue as INotifyCollectionChanged;
            if (oldCollection != null)
            {
                oldCollection.CollectionChanged -= canvas.OnCollectionChanged;
            }

            if (newCollection != null)
            {
                newCollection.CollectionChanged += canvas.OnCollectionChanged;
            }

            PropertyChangedCallback(d, e);
        }
    }
}
