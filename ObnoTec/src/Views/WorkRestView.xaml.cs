/*
 * Code-behind for the work/rest training and assessment screen: clock, session buttons and the
 * graph view.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class WorkRestView : UserControl
    {
        public WorkRestView()
        {
            InitializeComponent();
        }
    }
}
