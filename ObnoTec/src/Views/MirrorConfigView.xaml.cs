/*
 * Code-behind for the mirror configuration window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class MirrorConfigView : Window
    {
        public MirrorConfigView()
        {
            InitializeComponent();
        }
    }
}
