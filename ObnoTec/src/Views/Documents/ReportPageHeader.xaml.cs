/*
 * Page header of the progress report body: the therapist and the report date.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class ReportPageHeader : UserControl
    {
        public ReportPageHeader()
        {
            InitializeComponent();
        }
    }
}
