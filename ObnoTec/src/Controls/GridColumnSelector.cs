/*
 * Highlights one column of an evenly divided area by filling it with light grey. A change to
 * either the column count or the selected column redraws it.
 */
namespace ObnoTec.Controls
{
    using System.Windows;
    using System.Windows.Media;

    public class GridColumnSelector : FrameworkElement
    {
        public int Columns
        {
            get { return (int)this.GetValue(ColumnsProperty); }
            set { this.SetValue(ColumnsProperty, value); }
        }

        public int SelectedColumn
        {
            get { return (int)this.GetValue(SelectedColumnProperty); }
            set { this.SetValue(SelectedColumnProperty, value); }
        }

        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(int), typeof(GridColumnSelector), new UIPropertyMetadata(0, ValuesChangedCallback));

        /// <summary>
        /// The default of -1 means no column is selected, so nothing is drawn until one is picked.
        /// </summary>
        public static readonly DependencyProperty SelectedColumnProperty = DependencyProperty.Register("SelectedColumn", typeof(int), typeof(GridColumnSelector), new UIPropertyMetadata(-1, ValuesChangedCallback));

        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as GridColumnSelector).InvalidateVisual();
        }

        private readonly Brush brush = new SolidColorBrush(Color.FromArgb(0xFF, 0xD4, 0xD4, 0xD4));

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Example: width 300, Columns 6 and SelectedColumn 2 give a 50-wide strip from x = 100
            // to 150 at full height.
            if (this.Columns > 0 && this.SelectedColumn >= 0)
            {
                var w = this.ActualWidth / this.Columns;
                var x = this.SelectedColumn * w;

                drawingContext.DrawRectangle(this.brush, null, new Rect(x, 0, w, this.ActualHeight));
            }
        }
    }
}
