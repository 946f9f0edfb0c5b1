/*
 * Pairs a patient and session with a new TemplatesSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class TemplatesSessionDocument : OpenDisplaySessionDocument
    {
        /// <summary>
        /// Leaves both patient and session null.
        /// </summary>
        public TemplatesSessionDocument() : this(null, null) { }
        public TemplatesSessionDocument(Patient patient, Session session)
            : base(patient, session, new TemplatesSessionTable())
        { }
    }
}
