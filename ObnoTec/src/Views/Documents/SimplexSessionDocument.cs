/*
 * Pairs a patient and session with a new SimplexSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class SimplexSessionDocument : OpenDisplaySessionDocument
    {
        public SimplexSessionDocument(Patient patient, Session session)
            : base(patient, session, new SimplexSessionTable())
        { }
    }
}
