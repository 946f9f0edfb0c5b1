/*
 * Code-behind for the manual update notice; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ManualUpdateView : Window
    {
        public ManualUpdateView()
        {
            InitializeComponent();
        }
    }
}
