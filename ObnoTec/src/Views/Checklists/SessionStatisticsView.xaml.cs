/*
 * Checklist page for the statistics of the session the device has just run, with the button that
 * saves it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class SessionStatisticsView : UserControl
    {
        public SessionStatisticsView()
        {
            InitializeComponent();
        }
    }
}
