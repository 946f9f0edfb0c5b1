/*
 * Lets callers build a session table's printed and on-screen forms without naming its generic
 * context type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    public interface ISessionTable
    {
        string[] GetHeaders();
        Table CreateDocumentTable(object context);
        Grid CreateControlTable(object context);
    }
}
