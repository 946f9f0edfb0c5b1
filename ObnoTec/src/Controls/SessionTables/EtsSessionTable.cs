/*
 * Builds two side-by-side tables for one EtsSession: a stimulation table (per-channel current,
 * then shared rate, width, ramp, threshold, score and time) and a muscle-signal table (per-channel
 * average, peak and minimum, then trials, ELDT, work and rest times). Both table definitions are
 * built once in the constructor and reused for every session passed in later. Each output method
 * builds the stimulation table first and the signal table second. It then hands both to the shared
 * SessionTable helpers, which join them into one two-column printable Table or one on-screen Grid.
 */
using ObnoTec.Models.Sessions;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    public class EtsSessionTable : ISessionTable
    {
        /// <summary>
        /// Built once in the constructor and only read afterwards, so the same definition renders
        /// any number of sessions.
        /// </summary>
        private SessionTable<EtsSession> stimTable;
        private SessionTable<EtsSession> emgTable;

        /// <summary>
        /// One getter per channel, reading that channel's Unit from the session. These are passed
        /// only to the per-channel signal rows, as their last argument, next to the fixed "µV"
        /// text.
        /// </summary>
        private readonly Row<EtsSession>.UnitGetter[] parametricUnitGetters = {
            (s) => s.Channel1.Unit,
            (s) => s.Channel2.Unit
        };

        /// <summary>
        /// The Ch2 column in both tables carries a HasTwoChannels predicate, which is evaluated
        /// against the session being rendered.
        /// </summary>
        public EtsSessionTable()
        {
            stimTable = new SessionTable<EtsSession>(
                new Column<EtsSession>[]
                {
                    new Column<EtsSession>("Stim"),
                    new Column<EtsSession>("Ch1"),
                    new Column<EtsSession>("Ch2", s => s.HasTwoChannels)
                },
                new Row<EtsSession>[]
                {
                    new Row<EtsSession>("Stim", "stimIcon", "0.#", "mA", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Channel1.Stim, 1),
                        new Cell<EtsSession>(s => s.Channel2.Stim, 1)
                    }),
                    new Row<EtsSession>("Rate", "emptyIcon", "0.#", "Hz", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Rate, 2)
                    }),
                    new Row<EtsSession>("Width", "emptyIcon", "0.#", "µS", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Width, 2)
                    }),
                    new Row<EtsSession>("RampUpDown", "emptyIcon", "0.#", "sec", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.RampUpDown, 2)
                    }),
                    new Row<EtsSession>("AverageThreshold", "thresholdIcon", "0.#", "µV", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.AverageTargetThreshold, 2)
                    }),
                    new Row<EtsSession>("AverageScore", "scoreIcon", "0.#", "%", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.AverageScore, 2)
                    }),
                    new Row<EtsSession>("TotalTime", "stimTimeIcon", "0.#", "min", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.StimTime.TotalMinutes, 2)
                    }),
                }, true);


            emgTable = new SessionTable<EtsSession>(
                new Column<EtsSession>[]
                {
                    new Column<EtsSession>(""),
                    new Column<EtsSession>("Ch1"),
                    new Column<EtsSession>("Ch2", s => s.HasTwoChannels)
                },
                new Row<EtsSession>[]
                {
                    new Row<EtsSession>("Average", "workIcon", "0.#", "µV", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Channel1.Average, 1),
                        new Cell<EtsSession>(s => s.Channel2.Average, 1)
                    }, false, null, null, null, parametricUnitGetters),
                    new Row<EtsSession>("Peak", "peakIcon", "0.#", "µV", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Channel1.Peak, 1),
                        new Cell<EtsSession>(s => s.Channel2.Peak, 1)
                    }, false, null, null, null, parametricUnitGetters),
                    new Row<EtsSession>("Minimum", "minimumIcon", "0.#", "µV", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Channel1.Minimum, 1),
                        new Cell<EtsSession>(s => s.Channel2.Minimum, 1)
                    }, false, null, null, null, parametricUnitGetters),
                    new Row<EtsSession>("Trials", "emptyIcon", null, null, new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.Trials, 2)
                    }),
                    new Row<EtsSession>("ELDT", "emptyIcon", "0.#", "sec", new Cell<EtsSession>[]
                    {
                         new Cell<EtsSession>(s => s.ElectrodeDischargeTime, 2)
                    }),
                    new Row<EtsSession>("WorkTime", "workTimeIcon", "0.#", "sec", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.WorkTime.TotalSeconds, 2)
                    }),
                    new Row<EtsSession>("RestTime", "restTimeIcon", "0.#", "sec", new Cell<EtsSession>[]
                    {
                        new Cell<EtsSession>(s => s.RestTime.TotalSeconds, 2)
                    }),
                }, true);
        }

        /// <summary>
        /// The context must be an EtsSession. Any other type makes the cast throw
        /// InvalidCastException, while a null context casts to null and is passed on. The locals
        /// shadow the fields, which is why the fields are reached through this.
        /// </summary>
        public Table CreateDocumentTable(object context)
        {
            var stimTable = this.stimTable.CreateDocumentTable((EtsSession)context);
            var emgTable = this.emgTable.CreateDocumentTable((EtsSession)context);
            // Stimulation goes first and the signal table second, matching the order of
            // GetHeaders.
            return SessionTable.CreateTwoColumnTable(stimTable, emgTable);
        }

        /// <summary>
        /// Works the same way as CreateDocumentTable, but produces WPF Grids for on-screen display
        /// instead of document Tables.
        /// </summary>
        public Grid CreateControlTable(object context)
        {
            var stimTable = this.stimTable.CreateControlTable((EtsSession)context);
            var emgTable = this.emgTable.CreateControlTable((EtsSession)context);
            return SessionTable.CreateTwoColumnGrid(stimTable, emgTable);
        }

        public string[] GetHeaders()
        {
            // These labels name the two halves in the same order the create methods place them.
            return new string[] { "Stim", "Emg" };
        }
    }
}
