/*
 * Code-behind for the referrers editor; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ReferrersView : Window
    {
        public ReferrersView()
        {
            InitializeComponent();
        }
    }
}
