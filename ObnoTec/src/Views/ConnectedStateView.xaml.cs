/*
 * Shows that the remote database server is connected.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class ConnectedStateView : UserControl
    {
        public ConnectedStateView()
        {
            InitializeComponent();
        }
    }
}
