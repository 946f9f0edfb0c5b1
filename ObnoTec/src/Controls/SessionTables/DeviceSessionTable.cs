/*
 * Builds three statistics tables for one device session and lays them out together, either as a
 * printable document table or as an on-screen grid. The constructor defines all three table
 * layouts once: muscle readings for two channels, stimulation and score values for up to four
 * channels, and time totals. Each row pulls its values from the session through lambdas, so the
 * same instance can be filled for any session later. Both creation methods cast the context to a
 * device session, build the three parts in the same order, and hand them to one shared layout
 * helper.
 */
using ObnoTec.Models.Sessions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    /// <summary>
    /// Implements the session-table contract for device sessions by combining three SessionTable
    /// definitions. The definitions hold no session data, so one instance can be reused for many
    /// sessions.
    /// </summary>
    public class DeviceSessionTable : ISessionTable
    {
        /// <summary>
        /// Layout definitions built once in the constructor. They are filled only when a session is
        /// passed to one of the creation methods.
        /// </summary>
        private readonly SessionTable<DeviceSession> emgTable, etsTable, timeTable;

        /// <summary>
        /// Unit lookups shared by the muscle rows whose default unit is µV, one getter per channel
        /// in Ch1, Ch2 order. Count, onset and release rows pass null here and keep their fixed
        /// unit or none.
        /// </summary>
        private readonly Row<DeviceSession>.UnitGetter[] parametricUnitGetters = new Row<DeviceSession>.UnitGetter[] {
            s => s.Channel1.Unit, 
            s => s.Channel2.Unit };

        /// <summary>
        /// Columns are listed before rows, and the first column holds the row titles. Ch2 carries a
        /// HasTwoChannels predicate, and Ch3 and Ch4 carry HasFourChannels, so which channel
        /// columns apply depends on the session. Each per-channel muscle cell pairs its getter with
        /// a predicate and a text for values that carry no reading. For example, AverageOnset is
        /// matched with "&gt; 2 sec" when ValidOnsets is 0, since there is then nothing to average.
        /// Peak is matched with "-" when it is 0, and the deviation rows with "-" when negative. In
        /// the ETS table the cell counts add up to the four channel columns: two cells plus
        /// EmptyCell(2) for the threshold, and a single cell given 4 for the session-wide score and
        /// stimulation time. The time rows each have one value cell under an untitled column and
        /// are formatted with ToMinutesSeconds.
        /// </summary>
        public DeviceSessionTable()
        {
            //EMG table
            emgTable = new SessionTable<DeviceSession>(
                  new Column<DeviceSession>[] {
                    new Column<DeviceSession>("EmgStatistics"),
                    new Column<DeviceSession>("Ch1"),
                    new Column<DeviceSession>("Ch2", s => s.HasTwoChannels) },
                  new Row<DeviceSession>[] {
                    new Row<DeviceSession>("WorkAverage", "workIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.WorkAverage),
                            new Cell<DeviceSession>(s => s.Channel2.WorkAverage) },
                        false, null, null, null, parametricUnitGetters),
                    new Row<DeviceSession>("RestAverage", "restIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.RestAverage),
                            new Cell<DeviceSession>(s => s.Channel2.RestAverage) },
                        false, null, null, null, parametricUnitGetters),
                    new Row<DeviceSession>("WorkAverageDeviation", "workDevIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.WorkAverageDeviation, 1, s => s.Channel1.WorkAverageDeviation < 0, "-"),
                            new Cell<DeviceSession>(s => s.Channel2.WorkAverageDeviation, 1, s => s.Channel2.WorkAverageDeviation < 0, "-") },
                        false, null, null, null, parametricUnitGetters),
                    new Row<DeviceSession>("RestAverageDeviation", "restDevIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.RestAverageDeviation, 1, s => s.Channel1.RestAverageDeviation < 0, "-"),
                            new Cell<DeviceSession>(s => s.Channel2.RestAverageDeviation, 1, s => s.Channel2.RestAverageDeviation < 0, "-") },
                        false, null, null, null, parametricUnitGetters),
                    new Row<DeviceSession>("ValidOnsets", "emptyIcon", null, null,
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.ValidOnsets),
                            new Cell<DeviceSession>(s => s.Channel2.ValidOnsets) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("AverageOnset", "onsetIcon", "0.#", "sec",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.AverageOnset, 1, s => s.Channel1.ValidOnsets == 0, "> 2 sec"),
                            new Cell<DeviceSession>(s => s.Channel2.AverageOnset, 1, s => s.Channel2.ValidOnsets == 0, "> 2 sec") },
                        false, null, null, null, null),
                    new Row<DeviceSession>("ValidReleases", "emptyIcon", null, null,
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.ValidReleases),
                            new Cell<DeviceSession>(s => s.Channel2.ValidReleases) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("AverageRelease", "releaseIcon", "0.#", "sec",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.AverageRelease, 1, s => s.Channel1.ValidReleases == 0, "> 2 sec"),
                            new Cell<DeviceSession>(s => s.Channel2.AverageRelease, 1, s => s.Channel2.ValidReleases == 0, "> 2 sec") },
                        false, null, null, null, null),
                    new Row<DeviceSession>("Peak", "peakIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.Peak, 1, s => s.Channel1.Peak == 0, "-"),
                            new Cell<DeviceSession>(s => s.Channel2.Peak, 1, s => s.Channel2.Peak == 0, "-") },
                        false, null, null, null, parametricUnitGetters),
                    new Row<DeviceSession>("Minimum", "minimumIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.Minimum),
                            new Cell<DeviceSession>(s => s.Channel2.Minimum) },
                        false, null, null, null, parametricUnitGetters)  
                  }, true);

            //ETS and STIM table
            etsTable = new SessionTable<DeviceSession>(
                new Column<DeviceSession>[] {
                    new Column<DeviceSession>("EtsStatistics"),
                    new Column<DeviceSession>("Ch1"),
                    new Column<DeviceSession>("Ch2", s => s.HasTwoChannels),
                    new Column<DeviceSession>("Ch3", s => s.HasFourChannels),
                    new Column<DeviceSession>("Ch4", s => s.HasFourChannels)
                },
                new Row<DeviceSession>[]{
                    new Row<DeviceSession>("AverageThreshold", "thresholdIcon", "0.#", "µV",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Channel1.AverageThreshold),
                            new Cell<DeviceSession>(s => s.Channel2.AverageThreshold),
                            new EmptyCell<DeviceSession>(2) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("AverageScore", "scoreIcon", "0.#", "%",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.AverageScore, 4) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("EtsStimTime", "timeIcon", null, null,
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.EtsStimTime.ToMinutesSeconds(), 4) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("AveragemA", "mAIcon", "0.#", "mA",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.AveragemA1),
                            new Cell<DeviceSession>(s => s.AveragemA2),
                            new Cell<DeviceSession>(s => s.AveragemA3),
                            new Cell<DeviceSession>(s => s.AveragemA4) },
                        false, null, null, null, null),
                    new Row<DeviceSession>("StimStatistics", "mAIcon", "0.#", "mA",
                        new Cell<DeviceSession>[] {
                            new Cell<DeviceSession>(s => s.Stim1),
                            new Cell<DeviceSession>(s => s.Stim2),
                            new Cell<DeviceSession>(s => s.Stim3),
                            new Cell<DeviceSession>(s => s.Stim4) },
                        true, null, null, null, null)
                }, true);

            //Time table
            timeTable = new SessionTable<DeviceSession>(
                new Column<DeviceSession>[] {
                    new Column<DeviceSession>("TimeStatistics"),
                    new Column<DeviceSession>("")
                },
                new Row<DeviceSession>[]{
                    new Row<DeviceSession>("EtsTime",  "etsTimeIcon", null, null,  new Cell<DeviceSession>[] { new Cell<DeviceSession>(s => s.EtsTime.ToMinutesSeconds()) }, false, null, null, null, null),
                    new Row<DeviceSession>("EmgTime",  "emgTimeIcon", null, null, new Cell<DeviceSession>[] { new Cell<DeviceSession>(s => s.EmgTime.ToMinutesSeconds()) }, false, null, null, null, null),
                    new Row<DeviceSession>("StimTime",  "stimTimeIcon", null, null, new Cell<DeviceSession>[] { new Cell<DeviceSession>(s => s.StimTime.ToMinutesSeconds()) }, false, null, null, null, null),
                    new Row<DeviceSession>("SessionTime", "sessionTimeIcon", null, null, new Cell<DeviceSession>[] { new Cell<DeviceSession>(s => s.TotalTime.ToMinutesSeconds()) }, false, null, null, null, null)
                }, true);
        }
        /// <summary>
        /// Fills all three definitions from the same session and merges them into one document
        /// table. The order passed to the layout helper is muscle, ETS, then time, which matches
        /// GetHeaders.
        /// </summary>
        public Table CreateDocumentTable(object context)
        {
            // The cast throws InvalidCastException if the context is another type. A null context
            // passes the cast and reaches the row getters as null.
            Table emgDocTable = emgTable.CreateDocumentTable((DeviceSession)context);
            Table etsDocTable = etsTable.CreateDocumentTable((DeviceSession)context);
            Table timeDocTable = timeTable.CreateDocumentTable((DeviceSession)context);
            // Three parts go into a two-column, two-row layout, so one of the four positions is
            // left without a table.
            return SessionTable.CreateTwoColumnTwoRowTable(emgDocTable, etsDocTable, timeDocTable);
        }
        /// <summary>
        /// Mirrors CreateDocumentTable but produces WPF grids for on-screen display. The cast and
        /// the order of the parts are the same.
        /// </summary>
        public Grid CreateControlTable(object context)
        {
            // These locals shadow the fields of the same names, so the fields are reached only
            // through this.
            Grid emgTable = this.emgTable.CreateControlTable((DeviceSession)context);
            Grid etsTable = this.etsTable.CreateControlTable((DeviceSession)context);
            Grid timeTable = this.timeTable.CreateControlTable((DeviceSession)context);
            // Uses the same order of parts as the document version, so printed and on-screen
            // layouts line up.
            return SessionTable.CreateTwoColumnTwoRowGrid(emgTable, etsTable, timeTable);
        }
        /// <summary>
        /// Returns one header per part, in the order both creation methods pass them to the layout
        /// helpers. The bracketed tokens are kept exactly as written.
        /// </summary>
        public string[] GetHeaders() { return new string[] { "Emg", "[Ets] [And] [Stim]", "Time" }; }
    }
}
