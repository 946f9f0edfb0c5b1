/*
 * Uses the same click-to-routed-event scheme as DeviceList, adds two events for making a device
 * primary or secondary, and defines the DeviceEventArgs type that both lists raise. Here each
 * handler passes null as the typed device and puts the sender's raw Tag into Device_, so handlers
 * of these events must read Device_, while Device stays null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
    public partial class DeviceList2 : UserControl
    {
        /// <summary>
        /// These are registered with DeviceList2 as owner, so they are separate RoutedEvent objects
        /// from DeviceList's events of the same names, and a handler added for one list's events is
        /// not called for the other's.
        /// </summary>
        public static readonly RoutedEvent ConnectEvent = EventManager.RegisterRoutedEvent("Connect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
        public static readonly RoutedEvent DisconnectEvent = EventManager.RegisterRoutedEvent("Disconnect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
        public static readonly RoutedEvent MakePrimaryEvent = EventManager.RegisterRoutedEvent("MakePrimary", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));
        public static readonly RoutedEvent MakeSecondaryEvent = EventManager.RegisterRoutedEvent("MakeSecondary", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList2));

        public event DeviceEventHandler Connect { add => AddHandler(ConnectEvent, value); remove => RemoveHandler(ConnectEvent, value); }
        public event DeviceEventHandler Cancel { add => AddHandler(CancelEvent, value); remove => RemoveHandler(CancelEvent, value); }
        public event DeviceEventHandler Disconnect { add => AddHandler(DisconnectEvent, value); remove => RemoveHandler(DisconnectEvent, value); }
        public event DeviceEventHandler MakePrimary { add => AddHandler(MakePrimaryEvent, value); remove => RemoveHandler(MakePrimaryEvent, value); }
        public event DeviceEventHandler MakeSecondary { add => AddHandler(MakeSecondaryEvent, value); remove => RemoveHandler(MakeSecondaryEvent, value); }

        public DeviceList2()
        {
            InitializeComponent();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The Tag is passed on untyped, so any object, including one that is not an IDevice,
            // reaches handlers unchanged.
            RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new DeviceEventArgs(null, CancelEvent) { Device_ = (sender as Control).Tag });
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new DeviceEventArgs(null, DisconnectEvent) { Device_ = (sender as Control).Tag });
        }

        /// <summary>
        /// As in DeviceList, confirming the PIN is reported as an ordinary Connect.
        /// </summary>
        private void PinOk_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
        }

        private void MakePrimary_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new DeviceEventArgs(null, MakePrimaryEvent) { Device_ = (sender as Control).Tag });
        }

        private void MakeSecondary_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new DeviceEventArgs(null, MakeSecondaryEvent) { Device_ = (sender as Control).Tag });
        }

        /// <summary>
        /// Enter in the PIN box first commits the text to its binding source and then raises
        /// Connect, so handlers see the new PIN.
        /// </summary>
        private void pin_KeyUp_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                RaiseEvent(new DeviceEventArgs(null, ConnectEvent) { Device_ = (sender as Control).Tag });
            }
        }
    }

    /// <summary>
    /// Routed event arguments that carry the device an action targets, either typed through Device,
    /// which only the constructor sets, or untyped through the settable Device_, which DeviceList2
    /// fills.
    /// </summary>
    public class DeviceEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Settable after construction so it can be filled in an object initializer; nothing keeps
        /// it in step with Device.
        /// </summary>
        public object Device_ { get; set; }

        public IDevice Device { get; private set; }

        public DeviceEventArgs(IDevice device, RoutedEvent routedEvent)
            : base(routedEvent)
        {
            Device = device;
        }
    }
}
