/*
 * The printed body of a home or device report: the bar sheet that the report screen puts into
 * Diagram, bound to the data context it is given.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class HomeReportDocument : UserControl
    {
        public HomeReportDocument()
        {
            InitializeComponent();
        }
    }
}
