/*
 * Checklist page for the device's home report, with the button that downloads it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class ReportStatisticsView : UserControl
    {
        public ReportStatisticsView()
        {
            InitializeComponent();
        }
    }
}
