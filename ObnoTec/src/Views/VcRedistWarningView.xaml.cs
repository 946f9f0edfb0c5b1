/*
 * Code-behind for the missing VC++ runtime warning; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class VcRedistWarningView : Window
    {
        public VcRedistWarningView()
        {
            InitializeComponent();
        }
    }
}
