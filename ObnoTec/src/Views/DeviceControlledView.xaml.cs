/*
 * Code-behind for the device-controlled session screen: the device drives the session; the screen
 * shows the clock and the graph.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class DeviceControlledView : UserControl
    {
        public DeviceControlledView()
        {
            InitializeComponent();
        }
    }
}
