/*
 * Code-behind for the conditions editor; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ConditionsView : Window
    {
        public ConditionsView()
        {
            InitializeComponent();
        }
    }
}
