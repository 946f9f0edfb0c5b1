/*
 * Lays out the statistics for a single-channel session as a label column, a Ch1 column and one row
 * per measure, where each cell reads its value from the SimplexSession it is handed. The same
 * layout is built once and rendered either as a document Table for print or as a WPF Grid for the
 * screen. In both cases the result is wrapped by SessionTable's two-column helper. Callers pass
 * the session as object, so it must be a SimplexSession.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using ObnoTec.Controls.SessionTables;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Controls.SessionTables
{
    /// <summary>
    /// Exposes the prebuilt statsTable through ISessionTable, and GetHeaders returns a single fixed
    /// entry, Emg.
    /// </summary>
    public class SimplexSessionTable : ISessionTable
    {
        /// <summary>
        /// Built in the constructor and reused for every render. Only the session passed in changes
        /// between calls.
        /// </summary>
        private SessionTable<SimplexSession> statsTable;

        /// <summary>
        /// A single getter that returns the session's Unit, shared by all six µV rows. The onset,
        /// release, count and time rows are given no unit getter.
        /// </summary>
        private readonly Row<SimplexSession>.UnitGetter[] parametricUnitGetters = new Row<SimplexSession>.UnitGetter[]
        {
            s => s.Unit,
        };

        /// <summary>
        /// All rows and columns are fixed here. Nothing about a session is read until a Create
        /// method runs, because every value, predicate and unit getter is a lambda over the
        /// session.
        /// </summary>
        public SimplexSessionTable()
        {
            // Every µV and sec row uses the format 0.#, which as a .NET custom numeric format
            // keeps at most one decimal: 12.34 gives 12.3 and 12.0 gives 12. Conditional cells
            // pair a predicate with an alternative text. For the deviations the predicate is true
            // when the value is negative, and the text is a dash. For onset and release it is true
            // when the matching valid count is 0, with the text > 2 sec, so ValidOnsets of 0 trips
            // it while 3 does not. For SessionCount it is true at 0. Neither column has a
            // visibility predicate. Session time casts to Session and formats TotalTime with
            // ToMinutesSeconds.
            statsTable = new SessionTable<SimplexSession>(
                new Column<SimplexSession>[]
                {
                    new Column<SimplexSession>(""),
                    new Column<SimplexSession>("Ch1"),
                },
                new Row<SimplexSession>[]
                {
                    new Row<SimplexSession>(
                        header: "WorkAverage",
                        icon: "workIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.WorkAverage) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "RestAverage",
                        icon: "restIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.RestAverage) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "WorkAverageDeviation",
                        icon: "workDevIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(
                            builder: s => s.WorkAverageDeviation,
                            has: s => s.WorkAverageDeviation < 0,
                            altValue: "-"
                        ) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "RestAverageDeviation",
                        icon: "restDevIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(
                            builder: s => s.RestAverageDeviation,
                            has: s => s.RestAverageDeviation < 0,
                            altValue: "-"
                        ) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "ValidOnsets",
                        icon: "emptyIcon",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.ValidOnsets) }
                    ),
                    new Row<SimplexSession>(
                        header: "AverageOnset",
                        icon: "onsetIcon",
                        format: "0.#",
                        units: "sec",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(
                            builder: s => s.AverageOnset,
                            has: s => s.ValidOnsets == 0,
                            altValue: "> 2 sec"
                        ) }
                    ),
                    new Row<SimplexSession>(
                        header: "ValidReleases",
                        icon: "emptyIcon",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.ValidReleases) }
                    ),
                    new Row<SimplexSession>(
                        header: "AverageRelease",
                        icon: "releaseIcon",
                        format: "0.#",
                        units: "sec",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(
                            builder: s => s.AverageRelease,
                            has: s => s.ValidReleases == 0,
                            altValue: "> 2 sec"
                        ) }
                    ),
                    new Row<SimplexSession>(
                        header: "Peak",
                        icon: "peakIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.Peak) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "Minimum",
                        icon: "minimumIcon",
                        format: "0.#",
                        units: "µV",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => s.Minimum) },
                        parametricUnits: parametricUnitGetters
                    ),
                    new Row<SimplexSession>(
                        header: "SessionCount",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(
                            builder: s => s.SessionCount,
                            has: s => s.SessionCount == 0,
                            altValue: "-"
                        ) }
                    ),
                    new Row<SimplexSession>(
                        header: "SessionTime",
                        icon: "timeIcon",
                        cells: new Cell<SimplexSession>[] { new Cell<SimplexSession>(s => (s as Session).TotalTime.ToMinutesSeconds()) }
                    )
                },
                hasIcons: true
            );
        }

        /// <summary>
        /// The cast throws InvalidCastException when context is not a SimplexSession. The resulting
        /// rows are passed, with null as the first argument, to the two-column document table
        /// helper.
        /// </summary>
        public Table CreateDocumentTable(object context) => SessionTable.CreateTwoColumnTable(null, statsTable.CreateDocumentTable((SimplexSession)context));
        /// <summary>
        /// Applies the same cast and wrapping for the on-screen WPF Grid, so print and screen draw
        /// their rows from the same statsTable.
        /// </summary>
        public Grid CreateControlTable(object context) => SessionTable.CreateTwoColumnGrid(null, statsTable.CreateControlTable((SimplexSession)context)); public string[] GetHeaders() => new string[] { "Emg" };
    }
}
