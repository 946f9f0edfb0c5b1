/*
 * Draws work and rest labels along a timeline at the times of samples flagged as text. OnRender
 * lays out the whole timeline at ActualWidth / ScaleX pixels wide, and a RenderTransform shifts it
 * left by Offset times that width, so scrolling moves only the transform and never re-renders.
 * Labels switch to letters when their average spacing is small and are dropped when it is smaller
 * still.
 */
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ObnoTec.Controls
{
    public class WorkRestCaptions : FrameworkElement
    {
        public static readonly DependencyProperty SamplesProperty =
            DependencyProperty.Register(
                    nameof(Samples),
                    typeof(IList<Sample>),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(null, CollectionChangedCallback));

        public IList<Sample> Samples
        {
            get => (IList<Sample>)GetValue(SamplesProperty);
            set => SetValue(SamplesProperty, value);
        }

        /// <summary>
        /// Fraction of the timeline visible at once: with ScaleX 0.5 the timeline is laid out twice
        /// as wide as the element.
        /// </summary>
        public static readonly DependencyProperty ScaleXProperty =
            DependencyProperty.Register(
                    nameof(ScaleX),
                    typeof(double),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(1.0, ValuesChangedCallback));

        public double ScaleX
        {
            get => (double)GetValue(ScaleXProperty);
            set => SetValue(ScaleXProperty, value);
        }

        /// <summary>
        /// Scroll position as a fraction of the full timeline width; changing it updates only the
        /// translation.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty =
            DependencyProperty.Register(
                    nameof(Offset),
                    typeof(double),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(0.0, OffsetChangedCallback));

        public double Offset
        {
            get => (double)GetValue(OffsetProperty);
            set => SetValue(OffsetProperty, value);
        }

        public static readonly DependencyProperty WorkTextProperty =
            DependencyProperty.Register(
                    nameof(WorkText),
                    typeof(string),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(null, ValuesChangedCallback));

        public string WorkText
        {
            get => (string)GetValue(WorkTextProperty);
            set => SetValue(WorkTextProperty, value);
        }

        public static readonly DependencyProperty RestTextProperty =
            DependencyProperty.Register(
                    nameof(RestText),
                    typeof(string),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(null, ValuesChangedCallback));

        public string RestText
        {
            get => (string)GetValue(RestTextProperty);
            set => SetValue(RestTextProperty, value);
        }

        public static readonly DependencyProperty WorkLetterProperty =
            DependencyProperty.Register(
                    nameof(WorkLetter),
                    typeof(string),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(null, ValuesChangedCallback));

        public string WorkLetter
        {
            get => (string)GetValue(WorkLetterProperty);
            set => SetValue(WorkLetterProperty, value);
        }

        public static readonly DependencyProperty RestLetterProperty =
            DependencyProperty.Register(
                    nameof(RestLetter),
                    typeof(string),
                    typeof(WorkRestCaptions),
                    new UIPropertyMetadata(null, ValuesChangedCallback));

        public string RestLetter
        {
            get => (string)GetValue(RestLetterProperty);
            set => SetValue(RestLetterProperty, value);
        }

        /// <summary>
        /// Scratch lists, cleared at the start of every render. captions reuses Sample to hold each
        /// label's pixel x in Time and its flags in Type. dists holds each label's gap from the
        /// previous label, or from 0 for the first.
        /// </summary>
        private List<Sample> captions = new List<Sample>();
        private List<double> dists = new List<double>();

        public WorkRestCaptions()
        {
            // The labels are an overlay, so mouse input passes through them to whatever lies
            // beneath.
            IsHitTestVisible = false;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            double w = ActualWidth;
            // Full timeline width in pixels: with w 800 and ScaleX 0.5 this is 1600, so a sample
            // at time 0.25 sits at x 400 before translation. Labels past ActualWidth are still
            // drawn, and the transform brings them into view.
            double pw = w / ScaleX;
            IList<Sample> samples = this.Samples;

            if (samples != null)
            {
                captions.Clear();
                dists.Clear();

                for (int i = 0; i < samples.Count; i++)
                {
                    Sample s = samples[i];
                    if ((s.Type & SampleType.Text) == SampleType.Text)
                    {
                        double xposition = s.Time * pw;

                        // Samples at or before the left edge get no label and add no gap.
                        if (xposition > 0)
                        {
                            if (captions.Count > 0)
                            {
                                dists.Add(xposition - captions.Last().Time);
                            }
                            else
                            {
                                dists.Add(xposition);
                            }

                            captions.Add(new Sample(xposition, 0, s.Type));
                        }
                    }
                }

                if (captions.Count > 0)
                {
                    // The average gap picks one form for all labels. Positions 40, 100 and 160
                    // give gaps 40, 60 and 60, an average of about 53, so full text is used. An
                    // average of 30 gives letters, and 10 or less draws nothing.
                    double dist = dists.Average();
                    if (dist > 10.0)
                    {
                        bool isLetter = dist < 50;
                        // Both labels are shaped once per render and reused for every caption; a
                        // null text or letter draws as an empty string.
                        var typeface = new Typeface("Arial");
                        var formatworkText = new FormattedText(
                                (isLetter ? WorkLetter : WorkText) ?? "",
                                System.Globalization.CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                typeface,
                                12,
                                Brushes.Black,
                                1.0);
                        var formatrestText = new FormattedText(
                                (isLetter ? RestLetter : RestText) ?? "",
                                System.Globalization.CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                typeface,
                                12,
                                Brushes.Black,
                                1.0);

                        foreach (Sample s in captions)
                        {
                            // Captions flagged WorkBegin get the work label and all other text
                            // samples the rest label. Each is centred on its position, 2 px below
                            // the top.
                            FormattedText loc = (s.Type & SampleType.WorkBegin) == SampleType.WorkBegin ? formatworkText : formatrestText;
                            drawingContext.DrawText(loc, new Point(s.Time - loc.Width / 2, 2));
                        }
                    }
                }
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdateRenderTransform();
        }

        private void UpdateRenderTransform()
        {
            // Shifts left by Offset times the full timeline width: Offset 0.5 with w 800 and
            // ScaleX 0.5 moves the drawing 800 px. It reads ActualWidth at the moment it is
            // called.
            this.RenderTransform = new TranslateTransform(-(ActualWidth / ScaleX) * Offset, 0);
        }

        private void CollectionChangedCallback(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateVisual();
        }

        /// <summary>
        /// Moves the CollectionChanged subscription to the new list so that edits inside it re-run
        /// OnRender; the instance overload of the same name is that handler.
        /// </summary>
        private static void CollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var obj = d as WorkRestCaptions;
            var oldCollection = e.OldValue as INotifyCollectionChanged;
            var newCollection = e.NewValue as INotifyCollectionChanged;
            if (oldCollection != null)
            {
                CollectionChangedEventManager.RemoveHandler(oldCollection, obj.CollectionChangedCallback);
            }

            if (newCollection != null)
            {
                CollectionChangedEventManager.AddHandler(newCollection, obj.CollectionChangedCallback);
            }

            (d as WorkRestCaptions).InvalidateVisual();
        }

        /// <summary>
        /// ScaleX changes both the layout and the shift, so it needs a redraw and a new transform;
        /// the text properties share this callback.
        /// </summary>
        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as WorkRestCaptions).InvalidateVisual();
            (d as WorkRestCaptions).UpdateRenderTransform();
        }

        private static void OffsetChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as WorkRestCaptions).UpdateRenderTransform();
        }
    }
}
