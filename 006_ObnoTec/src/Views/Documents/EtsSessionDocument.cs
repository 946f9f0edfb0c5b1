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
        /// <summary>
        /// Leaves both patient and session null.
        /// </summary>
        public EtsSessionDocument() : this(null, null) { }
        public EtsSessionDocument(Patient patient, Session session)
            : base(patient, session, new EtsSessionTable())
        { }
    }
}
