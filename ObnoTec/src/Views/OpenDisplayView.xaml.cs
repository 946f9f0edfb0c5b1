/*
 * Code-behind for the live open display screen: clock, session buttons and the graph view.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class OpenDisplayView : UserControl
    {
        public OpenDisplayView()
        {
            InitializeComponent();
        }
    }
}
