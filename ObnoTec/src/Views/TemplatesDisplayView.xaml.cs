/*
 * Code-behind for the template training run: clock, session buttons and the graph view with the
 * target curve.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class TemplatesDisplayView : UserControl
    {
        public TemplatesDisplayView()
        {
            InitializeComponent();
        }
    }
}
