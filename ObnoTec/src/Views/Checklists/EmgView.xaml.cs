/*
 * Checklist page while the device is in EMG mode: the mode and the device program.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class EmgView : UserControl
    {
        public EmgView()
        {
            InitializeComponent();
        }
    }
}
