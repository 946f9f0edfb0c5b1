/*
 * Checklist page while the device is in ETS mode: the mode and the device program.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class EtsView : UserControl
    {
        public EtsView()
        {
            InitializeComponent();
        }
    }
}
