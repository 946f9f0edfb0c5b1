/*
 * Page header of the landscape progress report pages: the patient, the dates of the first and last
 * session, the therapist and the report date.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class ReportExtendedHeader : UserControl
    {
        public ReportExtendedHeader()
        {
            InitializeComponent();
        }
    }
}
