/*
 * Code-behind for the licence activation window: serial, contact fields, the PC code with its QR
 * link, and the online, offline and trial choices.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ActivateView : Window
    {
        public ActivateView()
        {
            InitializeComponent();
        }
    }
}
