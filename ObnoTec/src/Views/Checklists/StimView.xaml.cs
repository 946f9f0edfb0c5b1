/*
 * Checklist page while the device is in stimulation mode: the mode and the device program.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class StimView : UserControl
    {
        public StimView()
        {
            InitializeComponent();
        }
    }
}
