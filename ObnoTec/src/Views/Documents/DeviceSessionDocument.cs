/*
 * Pairs a patient and session with a new DeviceSessionTable and hands all three to
 * OpenDisplaySessionDocument.
 */
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class DeviceSessionDocument : OpenDisplaySessionDocument
    {
        /// <summary>
        /// Leaves both patient and session null.
        /// </summary>
        public DeviceSessionDocument() : this(null, null) { }
        public DeviceSessionDocument(Patient patient, Session session)
            : base(patient, session, new DeviceSessionTable())
        { }
    }
}
