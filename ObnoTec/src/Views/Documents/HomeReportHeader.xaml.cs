/*
 * Page header of a printed home or device report: the translated title, the patient and condition,
 * the period, the therapist and the date.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class HomeReportHeader : UserControl
    {
        public HomeReportHeader()
        {
            InitializeComponent();
        }
    }
}
