/*
 * Code-behind for the protocol setup window; the constructor only loads the OK, Set Defaults and
 * Cancel buttons.
 */
using System.Windows;
using System.Windows.Controls;


namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for ProtocolSetupView.xaml
    /// </summary>
    public partial class ProtocolSetupView : Window
    {
        public ProtocolSetupView()
        {
            InitializeComponent();
        }
    }
}
