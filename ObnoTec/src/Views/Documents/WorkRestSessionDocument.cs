/*
 * Pairs a patient and session with a new WorkRestSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class WorkRestSessionDocument : OpenDisplaySessionDocument
    {
        public WorkRestSessionDocument(Patient patient, Session session)
            : base(patient, session, new WorkRestSessionTable())
        { }
    }
}
