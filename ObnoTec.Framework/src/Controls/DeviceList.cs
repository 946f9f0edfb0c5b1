/*
 * Turns button clicks and an Enter key press inside the device list into bubbling routed events
 * that carry the device an element is tagged with. Each handler reads the sender's Tag, casts it
 * to IDevice and raises one of three events, so a parent can react by attaching a handler to
 * DeviceList.Connect, Cancel or Disconnect.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObnoTec.Controls
{
    public partial class DeviceList : UserControl
    {
        /// <summary>
        /// Bubble routing lets any ancestor of the list handle these events without holding a
        /// reference to the list.
        /// </summary>
        public static readonly RoutedEvent ConnectEvent = EventManager.RegisterRoutedEvent("Connect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));
        public static readonly RoutedEvent CancelEvent = EventManager.RegisterRoutedEvent("Cancel", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));
        public static readonly RoutedEvent DisconnectEvent = EventManager.RegisterRoutedEvent("Disconnect", RoutingStrategy.Bubble, typeof(DeviceEventHandler), typeof(DeviceList));

        public event DeviceEventHandler Connect { add => AddHandler(ConnectEvent, value); remove => RemoveHandler(ConnectEvent, value); }
        public event DeviceEventHandler Cancel { add => AddHandler(CancelEvent, value); remove => RemoveHandler(CancelEvent, value); }
        public event DeviceEventHandler Disconnect { add => AddHandler(DisconnectEvent, value); remove => RemoveHandler(DisconnectEvent, value); }

        public DeviceList()
        {
            InitializeComponent();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // A Tag that is not an IDevice gives a null device instead of an exception, because
            // the cast uses as.
            var device = (sender as Control).Tag as IDevice;
            RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as Control).Tag as IDevice;
            RaiseEvent(new DeviceEventArgs(device, CancelEvent));
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as Control).Tag as IDevice;
            RaiseEvent(new DeviceEventArgs(device, DisconnectEvent));
        }

        /// <summary>
        /// Confirming the PIN raises Connect rather than a separate event, so one handler covers
        /// both a plain connect and a PIN-confirmed connect.
        /// </summary>
        private void PinOk_Click(object sender, RoutedEventArgs e)
        {
            var device = (sender as Control).Tag as IDevice;
            RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
        }

        private void pin_KeyUp_1(object sender, KeyEventArgs e)
        {
            // UpdateSource runs before Connect is raised so the PIN just typed is already in the
            // bound source when handlers run; under the default LostFocus trigger of TextBox.Text
            // it would not have been pushed yet.
            if (e.Key == Key.Return)
            {
                (sender as TextBox).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                var device = (sender as Control).Tag as IDevice;
                RaiseEvent(new DeviceEventArgs(device, ConnectEvent));
            }
        }
    }
}
