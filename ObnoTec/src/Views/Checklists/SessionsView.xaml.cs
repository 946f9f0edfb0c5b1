/*
 * Checklist page for the device's stored sessions, with the button that downloads them.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class SessionsView : UserControl
    {
        public SessionsView()
        {
            InitializeComponent();
        }
    }
}
