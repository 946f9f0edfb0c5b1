/*
 * Page header of the list, session and graph prints: the translated title in the data context.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class ListPageHeader : UserControl
    {
        public ListPageHeader()
        {
            InitializeComponent();
        }
    }
}
