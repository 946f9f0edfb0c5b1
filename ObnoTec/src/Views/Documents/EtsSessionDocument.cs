/*
 * Pairs a patient and session with a new EtsSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class EtsSessionDocument : OpenDisplaySessionDocument
    {
        public EtsSessionDocument(Patient patient, Session session)
            : base(patient, session, new EtsSessionTable())
        { }
    }
}
