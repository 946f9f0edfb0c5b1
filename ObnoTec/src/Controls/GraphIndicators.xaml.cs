/*
 * Shows the indicator items from the DataContext through an item template and turns mouse input on
 * each item into bubbling routed events that carry that item. A left-button press on an item's
 * grid raises IndicatorDrag with the mouse arguments, and clicking the item's button raises
 * IndicatorDelete. Both paths go through RaiseForIndicator, which takes the item from the sender's
 * DataContext and raises the event from this control, so listeners higher in the tree perform the
 * actual move or removal.
 */
using ObnoTec.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Interaction logic for GraphIndicators.xaml
    /// </summary>
    public partial class GraphIndicators : UserControl
    {
        /// <summary>
        /// Bubbles upward from this control, so a parent can handle drags for every indicator with
        /// a single handler.
        /// </summary>
        public static readonly RoutedEvent IndicatorDragEvent =
            EventManager.RegisterRoutedEvent(
                name: "IndicatorDrag",
                routingStrategy: RoutingStrategy.Bubble,
                handlerType: typeof(IndicatorEventHandler),
                ownerType: typeof(GraphIndicators));

        public event IndicatorEventHandler IndicatorDrag
        {
            add { AddHandler(IndicatorDragEvent, value); }
            remove { RemoveHandler(IndicatorDragEvent, value); }
        }


        public static readonly RoutedEvent IndicatorDeleteEvent =
            EventManager.RegisterRoutedEvent(
                name: "IndicatorDelete",
                routingStrategy: RoutingStrategy.Bubble,
                handlerType: typeof(IndicatorEventHandler),
                ownerType: typeof(GraphIndicators));

        public event IndicatorEventHandler IndicatorDelete
        {
            add { AddHandler(IndicatorDeleteEvent, value); }
            remove { RemoveHandler(IndicatorDeleteEvent, value); }
        }


        /// <summary>
        /// Defaults to 1.0, and IsInteractive below defaults to true.
        /// </summary>
        public static readonly DependencyProperty ScaleYProperty = 
            DependencyProperty.Register(
                name: nameof(ScaleY),
                propertyType: typeof(double),
                ownerType: typeof(GraphIndicators),
                new PropertyMetadata(1.0));

        public double ScaleY
        {
            get { return (double)GetValue(ScaleYProperty);}
            set { SetValue(ScaleYProperty, value); }
        }

        public static readonly DependencyProperty IsInteractiveProperty =
            DependencyProperty.Register(
                name: nameof(IsInteractive),
                propertyType: typeof(bool),
                ownerType: typeof(GraphIndicators),
                typeMetadata: new PropertyMetadata(true));

        public bool IsInteractive
        {
            get { return (bool)GetValue(IsInteractiveProperty); }
            set { SetValue(IsInteractiveProperty, value); }
        }

        public GraphIndicators()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired to PreviewMouseLeftButtonDown on the template grid, which tunnels before the
        /// button sees the press. Pressing the delete button therefore raises IndicatorDrag first
        /// and IndicatorDelete on the click. Passing e lets handlers read the pointer position.
        /// </summary>
        private void Grid_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            RaiseForIndicator(sender: sender,
                func: (GraphIndicatorViewModel indicator) => 
                {
                    return new IndicatorEventArgs()
                    {
                        RoutedEvent = IndicatorDragEvent,
                        Indicator = indicator,
                        Mouse = e
                    };
                });
        }

        /// <summary>
        /// The delete event carries only the indicator and no mouse data.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RaiseForIndicator(sender: sender,
                func: (GraphIndicatorViewModel indicator) =>
                {
                    return new IndicatorEventArgs()
                    {
                        RoutedEvent = IndicatorDeleteEvent,
                        Indicator = indicator,
                    };
                });
        }


        /// <summary>
        /// The sender is the template element, whose DataContext is the item it renders. If that is
        /// not a GraphIndicatorViewModel, func is never called and no event is raised. The event's
        /// Source is this control, not the clicked element.
        /// </summary>
        private void RaiseForIndicator(
            object sender,
            Func<GraphIndicatorViewModel, RoutedEventArgs> func)
        {
            if (sender is FrameworkElement element
                && element.DataContext is GraphIndicatorViewModel indicator)
            {
                this.RaiseEvent(func(indicator));
            }
        }
    }
}
