/*
 * Code-behind for the template editor: name, trials, the two periods and the graph the target is
 * drawn on.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class TemplatesView : UserControl
    {
        public TemplatesView()
        {
            InitializeComponent();
        }
    }
}
