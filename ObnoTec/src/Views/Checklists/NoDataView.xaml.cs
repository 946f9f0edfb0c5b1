/*
 * Checklist page for the NoData device state: one translated line.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Checklists
{
    public partial class NoDataView : UserControl
    {
        public NoDataView()
        {
            InitializeComponent();
        }
    }
}
