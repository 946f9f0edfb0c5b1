/*
 * Pairs a patient and session with a new RalveTroSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class RalveTroSessionDocument : OpenDisplaySessionDocument
    {
        public RalveTroSessionDocument(Patient patient, Session session)
            : base(patient, session, new RalveTroSessionTable())
        { }
    }
}
