/*
 * Code-behind for the device report comments window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class CommentsView : Window
    {
        public CommentsView()
        {
            InitializeComponent();
        }
    }
}
