/*
 * Fills the table declared in the XAML with one row per session: number, short date, short time,
 * and the protocol's ToString text translated through Translate.String.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using System.Collections.Generic;

namespace ObnoTec.Views.Documents
{
    public partial class SessionListDocument
    {
        public Patient Patient { get; private set; }
        public SessionListDocument(Patient patient, IEnumerable<Session> sessions)
        {
            Patient = patient;
            // Must run before the loop, because it creates the rows group the loop fills.
            InitializeComponent();
            foreach (var session in sessions)
                rows.AddRow( session.Number
                           , session.Date.ToShortDateString()
                           , session.Date.ToShortTimeString()
                           , Translate.String( session.Protocol.ToString()
                ) );
        }
    }
}
