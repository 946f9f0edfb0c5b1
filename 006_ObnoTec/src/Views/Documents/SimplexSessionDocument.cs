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
        /// <summary>
        /// Leaves both patient and session null.
        /// </summary>
        public SimplexSessionDocument() : this(null, null) { }
        public SimplexSessionDocument(Patient patient, Session session)
            : base(patient, session, new SimplexSessionTable())
        { }
    }
}
