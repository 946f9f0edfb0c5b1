/*
 * Page footer with the page number; the progress report and graph prints use the same footer under
 * their own names.
 */
using ObnoTec.Helpers;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class ListPageFooter : UserControl, IPagePart
    {
        public ListPageFooter()
        {
            InitializeComponent();
        }

        private int pageNumber;

        public int PageNumber
        {
            get { return pageNumber; }
            set { pageNumber = value; page.Text = value.ToString(); }
        }
    }

    public class ReportPageFooter : ListPageFooter
    {
    }

    public class GraphFooter : ListPageFooter
    {
    }
}
