/*
 * Shows that the connection to the remote database server is being restored.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class ReconnectingStateView : UserControl
    {
        public ReconnectingStateView()
        {
            InitializeComponent();
        }
    }
}
