/*
 * Code-behind for the licence key reset request window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class SendKeyResetRequestView : Window
    {
        public SendKeyResetRequestView()
        {
            InitializeComponent();
        }
    }
}
