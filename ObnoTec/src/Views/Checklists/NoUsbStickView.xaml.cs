/*
 * Checklist page shown while no USB stick or device is present: a picture of how to connect one.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class NoUsbStickView : UserControl
    {
        public NoUsbStickView()
        {
            InitializeComponent();
        }
    }
}
