/*
 * The printed statistics of one session: the patient's name and ID, the session's number,
 * protocol and date, then the table built for the session's type. An open display session uses
 * OpenDisplaySessionTable; the documents of the other session types pass their own table.
 */
using System.Windows;
using System.Windows.Documents;
using ObnoTec.Controls.SessionTables;
using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec.Views.Documents
{
    public class OpenDisplaySessionDocument : FlowDocument
    {
        public OpenDisplaySessionDocument() : this(null, null) { }
        public OpenDisplaySessionDocument(Patient patient, Session session)
            : this(patient, session, new OpenDisplaySessionTable())
        { }

        public OpenDisplaySessionDocument(Patient patient, Session session, ISessionTable table)
        {
            PagePadding = new Thickness(0);
            ColumnWidth = double.MaxValue;
            if (patient != null)
            {
                Blocks.Add(new Paragraph(new Bold(new Run($"{patient.FullName} ({patient.PatientId})"))));
            }
            if (session != null)
            {
                Blocks.Add(new Paragraph(new Run($"{Translate.String("Session")} {session.Number}, {Translate.String(session.Protocol.ToString())}, {session.Date}")));
                Blocks.Add(table.CreateDocumentTable(session));
            }
        }
    }
}
