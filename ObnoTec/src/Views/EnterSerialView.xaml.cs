/*
 * Code-behind for the window that asks for the licence serial number before a database reset.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class EnterSerialView : Window
    {
        public EnterSerialView()
        {
            InitializeComponent();
        }
    }
}
