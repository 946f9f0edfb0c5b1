/*
 * Code-behind for the progress report form; the constructor only loads the XAML date fields,
 * comment boxes and action buttons.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTec.ViewModels;
using ObnoTec.Models;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for ProgressReportView.xaml
    /// </summary>
    public partial class ProgressReportView : UserControl
    {
        public ProgressReportView()
        {
            InitializeComponent();
        }
    }
}
