/*
 * Code-behind for the patient details form; the constructor only loads the XAML fields and the
 * Add, Update and Close buttons.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTec.Controls;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for EditPatientView.xaml
    /// </summary>
    public partial class EditPatientView : UserControl
    {
        public EditPatientView()
        {
            InitializeComponent();
        }
    }
}
