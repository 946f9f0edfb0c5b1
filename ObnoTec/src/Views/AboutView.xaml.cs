/*
 * Code-behind for the About window; the constructor only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
