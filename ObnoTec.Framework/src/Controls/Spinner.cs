/*
 * Exposes the brush and thickness for drawing the spinner as dependency properties, so they can be
 * set, styled or bound like any WPF property; construction only loads the control's XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Interaction logic for Spinner.xaml
    /// </summary>
    public partial class Spinner : UserControl
    {
        /// <summary>
        /// Defaults to black and has no change callback, so new values reach the visuals only
        /// through whatever reads or binds this property.
        /// </summary>
        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(Spinner), new PropertyMetadata(Brushes.Black)
            );

        /// <summary>
        /// Defaults to 2.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
            nameof(StrokeThickness), typeof(double), typeof(Spinner), new PropertyMetadata(2d)
            );

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }
        public double StrokeThickness
        {
            get { return (double)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        public Spinner()
        {
            InitializeComponent();
        }
    }
}
