/*
 * Checklist page for the NotConnected device state: one translated line.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class NotConnectedView : UserControl
    {
        public NotConnectedView()
        {
            InitializeComponent();
        }
    }
}
