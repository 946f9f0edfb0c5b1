/*
 * Code-behind for the window that asks for the licence e-mail address.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class EmailView : Window
    {
        public EmailView()
        {
            InitializeComponent();
        }
    }
}
