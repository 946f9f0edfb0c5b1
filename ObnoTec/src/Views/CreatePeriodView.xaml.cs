/*
 * Code-behind for the window that draws a new period on a template canvas.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class CreatePeriodView : Window
    {
        public CreatePeriodView()
        {
            InitializeComponent();
        }
    }
}
