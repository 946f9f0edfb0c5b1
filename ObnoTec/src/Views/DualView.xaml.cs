/*
 * Code-behind for the two-device session screen: clock, session buttons and the graph view.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class DualView : UserControl
    {
        public DualView()
        {
            InitializeComponent();
        }
    }
}
