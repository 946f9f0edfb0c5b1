/*
 * Code-behind for the full-screen graph of a reviewed session; the constructor only loads the
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class ReviewGraphView : UserControl
    {
        public ReviewGraphView()
        {
            InitializeComponent();
        }
    }
}
