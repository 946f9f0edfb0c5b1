/*
 * Code-behind for the protocol screen: patient, condition and session number, the device checklist
 * and levels chosen by the two selectors, the Bluetooth device list and one button per protocol.
 */
using ObnoTec.Communication;
using ObnoTec.Controls;
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class ProtocolView : UserControl
    {
        public ProtocolView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called by the view model when a protocol needs a condition first.
        /// </summary>
        public void FocusCondition()
        {
            condition.Focus();
        }

        private void DeviceList_Connect(object sender, DeviceEventArgs e)
        {
            (DataContext as ProtocolViewModel)?.ConnectToDevice(e.Device as BaseBluetoothDevice);
        }

        private void DeviceList_Disconnect(object sender, DeviceEventArgs e)
        {
            (DataContext as ProtocolViewModel)?.DisconnectFromDevice();
        }
    }
}
