/*
 * Extends the open-display statistics with template comparison. It starts from the shared row
 * list, appends an average-deviation row and a score row per channel, and renders the result
 * through the same generic table and two-column wrapper. Each new cell carries a HasNoTemplate
 * test and a translated NotAvailable text, which is shown in place of a value when that channel
 * has no template.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using static ObnoTec.Localization.Translate;

namespace ObnoTec.Controls.SessionTables
{
    public class TemplatesSessionTable : ISessionTable
    {
        protected SessionTable<Models.Sessions.TemplatesSession> statsTable;
        /// <summary>
        /// Unit getters for the deviation row, ordered Channel1 then Channel2 to match its cells.
        /// The score row passes null and keeps its fixed %.
        /// </summary>
        private readonly Row<Models.Sessions.TemplatesSession>.UnitGetter[] parametricUnitGetters = new Row<Models.Sessions.TemplatesSession>.UnitGetter[]
        {
            s => s.Channel1.Unit,
            s => s.Channel2.Unit
        };

        public TemplatesSessionTable()
        {
            // ToList copies the shared rows so the two template rows can be appended. Because they
            // are appended, they always come after TotalTime.
            var rows = OpenDisplaySessionTable.CreateRows<Models.Sessions.TemplatesSession>().ToList();
            // When HasNoTemplate is true for a channel, that cell shows the NotAvailable text,
            // looked up once at construction, instead of the deviation.
            rows.Add(new Row<Models.Sessions.TemplatesSession>("AverageDeviation", "workDevIcon", "0.#", "µV",
                new[] {
                    new Cell<Models.Sessions.TemplatesSession>(s => s.Channel1.AverageDeviation, 1, s => s.Channel1.HasNoTemplate, String("NotAvailable")),
                    new Cell<Models.Sessions.TemplatesSession>(s => s.Channel2.AverageDeviation, 1, s => s.Channel2.HasNoTemplate, String("NotAvailable"))
                },
                false,
                default(string),
                default(string),
                null,
                this.parametricUnitGetters));
            // The score uses the same per-channel not-available rule, but its unit stays a fixed
            // %.
            rows.Add(new Row<Models.Sessions.TemplatesSession>("Score", "scoreIcon", "0.#", "%",
                new[] {
                    new Cell<Models.Sessions.TemplatesSession>(s => s.Channel1.Score, 1, s => s.Channel1.HasNoTemplate, String("NotAvailable")),
                    new Cell<Models.Sessions.TemplatesSession>(s => s.Channel2.Score, 1, s => s.Channel2.HasNoTemplate, String("NotAvailable"))
                },
                false,
                default(string),
                default(string),
                null,
                null));
            // Unlike the open-display table, this label column header is always blank, whatever
            // the feature switch.
            statsTable = new SessionTable<Models.Sessions.TemplatesSession>(new[]
            {
                new Column<Models.Sessions.TemplatesSession>("", null),
                new Column<Models.Sessions.TemplatesSession>("Ch1", null),
                new Column<Models.Sessions.TemplatesSession>("Ch2", s => s.HasTwoChannels)
            }, rows, true);
        }

        /// <summary>
        /// The context must be a TemplatesSession or null; any other type throws at the cast.
        /// </summary>
        public Table CreateDocumentTable(object context)
        {
            var table = statsTable.CreateDocumentTable((Models.Sessions.TemplatesSession)context);
            return SessionTable.CreateTwoColumnTable(null, table);
        }

        public Grid CreateControlTable(object context)
        {
            var grid = statsTable.CreateControlTable((Models.Sessions.TemplatesSession)context);
            return SessionTable.CreateTwoColumnGrid(null, grid);
        }

        public string[] GetHeaders()
        {
            return new[] {
                "Emg"
            };
        }
    }
}
