/*
 * Code-behind for the session review screen: the session's details and statistics, its graph and
 * the save, export and print buttons.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class ReviewSessionView : UserControl
    {
        public ReviewSessionView()
        {
            InitializeComponent();
        }
    }
}
