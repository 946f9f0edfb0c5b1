/*
 * Code-behind for the packet diagnostics panel; the constructor only loads the packet counters,
 * the control buttons and the sliders.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTec.Models;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for DiagnosticsView.xaml
    /// </summary>
    public partial class DiagnosticsView : UserControl
    {
        public DiagnosticsView()
        {
            InitializeComponent();
        }
    }
}
