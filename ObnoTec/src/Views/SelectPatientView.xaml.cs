/*
 * Code-behind for the window that picks another patient; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class SelectPatientView : Window
    {
        public SelectPatientView()
        {
            InitializeComponent();
        }
    }
}
