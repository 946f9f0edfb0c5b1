/*
 * Window code-behind whose constructor only loads its XAML layout.
 */
using System.Windows;

namespace WelteTix.Views
{
    public partial class AboutView : Window
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
