/*
 * The printed page of a patient's personal details.
 */
using ObnoTec.Models;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views.Documents
{
    public partial class PatientDetailsDocumentControl : UserControl
    {
        public PatientDetailsDocumentControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML loads first; the patient then
        /// becomes the DataContext that bindings in that XAML resolve against.
        /// </summary>
        public PatientDetailsDocumentControl(Patient patient) : this()
        {
            DataContext = patient;
        }
    }
}
