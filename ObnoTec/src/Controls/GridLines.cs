/*
 * GridLines draws light grey dividers inside its bounds. It splits its width into HorizontalCount
 * cells and its height into VerticalCount cells, and draws only the inner lines, never the edges.
 * NumberSeries rebuilds a grid of equal columns, labelled from 1, whenever its Count changes.
 */
namespace ObnoTec.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class GridLines : FrameworkElement
    {

        /// <summary>
        /// The number of cells across, which sets how many vertical lines are drawn; fractions are
        /// allowed.
        /// </summary>
        public double HorizontalCount
        {
            get
            {
                return (double)this.GetValue(HorizontalCountProperty);
            }
            set
            {
                this.SetValue(HorizontalCountProperty, value);
            }
        }

        /// <summary>
        /// The number of cells counted up from the bottom, which sets how many horizontal lines are
        /// drawn.
        /// </summary>
        public double VerticalCount
        {
            get
            {
                return (double)this.GetValue(VerticalCountProperty);
            }
            set
            {
                this.SetValue(VerticalCountProperty, value);
            }
        }

        public static readonly DependencyProperty HorizontalCountProperty = DependencyProperty.Register("HorizontalCount", typeof(double), typeof(GridLines), new UIPropertyMetadata(0.0, ValuesChangedCallback));

        public static readonly DependencyProperty VerticalCountProperty = DependencyProperty.Register("VerticalCount", typeof(double), typeof(GridLines), new UIPropertyMetadata(0.0, ValuesChangedCallback));


        private Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(0xFF, 0xC0, 0xC0, 0xC0)), 1);

        public GridLines()
        {
            this.SnapsToDevicePixels = true;
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);

            var w = this.ActualWidth;
            var h = this.ActualHeight;

            var hc = this.HorizontalCount;
            var vc = this.VerticalCount;

            // Zero or negative counts draw nothing. Example: width 300 and HorizontalCount 2.5
            // give a spacing of 120 and Ceiling 3 cells, so lines fall at 120 and 240.
            if (hc > 0)
            {
                var x = w / hc;

                var cols = (int)Math.Ceiling(hc);

                for (var i = 1; i < cols; i++)
                {
                    var xx = x * i;

                    // The half-pixel guideline snaps the 1-pixel pen onto whole device pixels, so
                    // the line stays sharp instead of blurring across two pixels.
                    var guidelines = new GuidelineSet(new double[] { xx + 0.5 }, new double[] { 0.5, h + 0.5 });

                    context.PushGuidelineSet(guidelines);
                    
                    context.DrawLine(this.pen, new Point(xx, 0), new Point(xx, h));
                    context.Pop();
                }
            }

            if (vc > 0)
            {
                var y = h / vc;

                var rows = (int)Math.Ceiling(vc);

                for (var i = 1; i < rows; i++)
                {
                    // Rows are measured up from the bottom, so with a fractional count the partial
                    // cell ends up at the top.
                    var yy = h - (y * i);

                    var guidelines = new GuidelineSet(new double[] {  0.5, w + 0.5 }, new double[] { yy + 0.5 } );
                    context.PushGuidelineSet(guidelines);

                    context.DrawLine(this.pen, new Point(0, yy), new Point(w, yy));

                    context.Pop();
                }
            }
        }

        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as GridLines).InvalidateVisual();
        }
    }

    public class NumberSeries : ContentControl
    {
        public int Count
        {
            get
            {
                return (int)this.GetValue(CountProperty);
            }
            set
            {
                this.SetValue(CountProperty, value);
            }
        }

        public static readonly DependencyProperty CountProperty = DependencyProperty.Register("Count", typeof(int), typeof(NumberSeries), new UIPropertyMetadata(0, CountChangedCallback));

        /// <summary>
        /// Replaces the content with a fresh grid on every change, and a Count of 0 leaves an empty
        /// grid. Example: Count 3 gives three equal columns labelled 1, 2 and 3.
        /// </summary>
        private static void CountChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var series = ((NumberSeries)d);

            var grid = new Grid();

            for (var i=0;i< series.Count; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());

                var start = new TextBlock() { Text = (i + 1).ToString() };
                Grid.SetColumn(start, i);
                grid.Children.Add(start);
            }

            series.Content = grid;
        }
    }
}
