/*
 * Fills the XAML table with one row per patient, giving ID, surname and first name in the order
 * enumerated.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Views.Documents
{
    public partial class PatientListDocument
    {
        public PatientListDocument(IEnumerable<Patient> patients)
        {
            // Must precede the loop, which needs the rows group created here.
            InitializeComponent();
            foreach (var p in patients)
            {
                rows.AddRow( p.PatientId
                           , p.Surname
                           , p.FirstName
                );
            }
        }
    }
}
