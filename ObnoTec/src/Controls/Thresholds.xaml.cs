/*
 * Hosts a threshold bar whose colour and left/right enablement are dependency properties. Whenever
 * its rendered size changes, it copies its own height and the current heights of its two tooltip
 * borders into a ThresholdViewModel data context, so the view model can place thresholds against
 * real pixel sizes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObnoTec.ViewModels.Helpers;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Interaction logic for Thresholds.xaml
    /// </summary>
    public partial class Thresholds : UserControl
    {
        /// <summary>
        /// Gray is the fallback brush when nothing sets or binds BarColor.
        /// </summary>
        public static readonly DependencyProperty BarColorProperty =
            DependencyProperty.Register(
                name: nameof(BarColor),
                propertyType: typeof(Brush),
                ownerType: typeof(Thresholds),
                typeMetadata: new UIPropertyMetadata(Brushes.Gray));

        public Brush BarColor
        {
            get { return (Brush)GetValue(BarColorProperty); }
            set { SetValue(BarColorProperty, value); }
        }

        /// <summary>
        /// Both enable flags default to true, so each side stays on unless it is turned off.
        /// </summary>
        public static readonly DependencyProperty IsLeftEnabledProperty =
            DependencyProperty.Register(
                name: nameof(IsLeftEnabled),
                propertyType: typeof(bool),
                ownerType: typeof(Thresholds),
                typeMetadata: new UIPropertyMetadata(true));

        public bool IsLeftEnabled
        {
            get { return (bool)GetValue(IsLeftEnabledProperty); }
            set { SetValue(IsLeftEnabledProperty, value); }
        }


        public static readonly DependencyProperty IsRightEnabledProperty =
            DependencyProperty.Register(
                name: nameof(IsRightEnabled),
                propertyType: typeof(bool),
                ownerType: typeof(Thresholds),
                typeMetadata: new UIPropertyMetadata(true));

        public bool IsRightEnabled
        {
            get { return (bool)GetValue(IsRightEnabledProperty); }
            set { SetValue(IsRightEnabledProperty, value); }
        }

        public Thresholds()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after layout whenever this control's rendered size changes. If the DataContext is
        /// anything other than a ThresholdViewModel, or is null, nothing is reported. Tooltip
        /// heights are sampled only at this moment, so a tooltip that grows while the control keeps
        /// its size is not re-reported.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) 
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (DataContext is ThresholdViewModel viewModel)
            {
                viewModel.Height = ActualHeight;
                viewModel.RightTooltipHeight = rightTooltip.ActualHeight;
                viewModel.LeftTooltipHeight = leftTooltip.ActualHeight;
            }
        }
    }
}
