/*
 * Turns a session's per-channel EMG statistics into a table that is defined once and then drawn on
 * request, either as a printable flow-document table or as an on-screen grid. The constructor
 * calls the static row factory, which reads the feature switch and the marker visibility options.
 * It stores those rows in a generic session table with a label column and one column per channel.
 * Both render methods cast the context to the session type, let that table fill in the values, and
 * wrap the result in a two-column layout.
 */
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    public class OpenDisplaySessionTable : ISessionTable
    {
        /// <summary>
        /// Assigned only in the constructor here; rendering reads these definitions and does not
        /// rebuild them.
        /// </summary>
        protected SessionTable<OpenDisplaySession> statsTable;

        public OpenDisplaySessionTable()
        {
            // Rows are built once at this point, so the feature switch and marker options are read
            // at construction time. Changing them later has no effect on an existing instance
            // until a new one is created.
            var items = CreateRows<OpenDisplaySession>();
            // The first column holds the row labels. Under the new features its header is blank;
            // otherwise it carries the OpenDisplay key.
            var headerMarker = App.NewFeatures ? "" : "OpenDisplay";
            // Only the Ch2 column is given a test, HasTwoChannels on the session. The label and
            // Ch1 columns pass null.
            statsTable = new SessionTable<OpenDisplaySession>(new[]
            {
                new Column<OpenDisplaySession>(headerMarker, null),
                new Column<OpenDisplaySession>("Ch1", null),
                new Column<OpenDisplaySession>("Ch2", s => s.HasTwoChannels)
            }, items, true);
        }

        /// <summary>
        /// The context must be an OpenDisplaySession or null. Any other object throws
        /// InvalidCastException at the cast, before anything is built.
        /// </summary>
        public Table CreateDocumentTable(object context)
        {
            var table = statsTable.CreateDocumentTable((OpenDisplaySession)context);
            return SessionTable.CreateTwoColumnTable(null, table);
        }

        /// <summary>
        /// Follows the same flow and cast rule as the document version, but produces a WPF Grid for
        /// the screen.
        /// </summary>
        public Grid CreateControlTable(object context)
        {
            var grid = statsTable.CreateControlTable((OpenDisplaySession)context);
            return SessionTable.CreateTwoColumnGrid(null, grid);
        }

        /// <summary>
        /// Both table forms share a single header key.
        /// </summary>
        public string[] GetHeaders()
        {
            return new[] {
                "Emg"
            };
        }

        /// <summary>
        /// The IOpenDisplaySession constraint lets the cell lambdas reach Channel1, Channel2 and
        /// TotalTime for any session type. Derived tables can therefore start from these rows and
        /// append their own.
        /// </summary>
        public static Row<T>[] CreateRows<T>()
            where T : IOpenDisplaySession
        {
            // There are two layouts. Under the new features, each statistic row is added only if
            // its marker is enabled, and the list always ends with total time. Otherwise a fixed
            // set of average, peak, minimum and total time is returned.
            if (App.NewFeatures)
            {
                var rows = new List<Row<T>>();
                // Shared by the microvolt rows. The entry order matches the cell order, Channel1
                // then Channel2, so each cell is paired with its own channel's Unit.
                Row<T>.UnitGetter[] parametricUnitGetters = new Row<T>.UnitGetter[]
                {
                    s => s.Channel1.Unit,
                    s => s.Channel2.Unit
                };
                // Row order follows the order of these checks, not the order in which markers were
                // enabled. With average, peak and MVC enabled, the rows come out as Average, Peak,
                // MVC, TotalTime.
                if (App.Options.IsMarkerAverageVisible)
                {
                    rows.Add(new Row<T>("Average", "workIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Average),
                            new Cell<T>(s => s.Channel2.Average)
                        }, false,
                        "Average", "AverageDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerModeVisible)
                {
                    rows.Add(new Row<T>("ModeStat", "modeStatIcon", "0.##", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Mode),
                            new Cell<T>(s => s.Channel2.Mode)
                        }, false,
                        "ModeStat", "ModeStatDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerMedianVisible)
                {
                    rows.Add(new Row<T>("Median", "medianIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Median),
                            new Cell<T>(s => s.Channel2.Median)
                        }, false,
                        "Median", "MedianDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerLowerQuartileVisible)
                {
                    rows.Add(new Row<T>("LowerQuartileAbbr", "lowerQuartileIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.LowerQuartile),
                            new Cell<T>(s => s.Channel2.LowerQuartile)
                        }, false,
                        "LowerQuartile", "LowerQuartileDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerUpperQuartileVisible)
                {
                    rows.Add(new Row<T>("UpperQuartileAbbr", "upperQuartileIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.UpperQuartile),
                            new Cell<T>(s => s.Channel2.UpperQuartile)
                        }, false,
                        "UpperQuartile", "UpperQuartileDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerInterQuartileRangeVisible)
                {
                    rows.Add(new Row<T>("InterQuartileRangeAbbr", "iqrIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.InterQuartileRange),
                            new Cell<T>(s => s.Channel2.InterQuartileRange)
                        }, false,
                        "InterQuartileRange", "InterQuartileRangeDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerMinimumVisible)
                {
                    rows.Add(new Row<T>("Minimum", "minimumIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Minimum),
                            new Cell<T>(s => s.Channel2.Minimum)
                        }, false,
                        "Minimum", "MinimumDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerPeakVisible)
                {
                    rows.Add(new Row<T>("Peak", "peakIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Peak),
                            new Cell<T>(s => s.Channel2.Peak)
                        }, false,
                        "Peak", "PeakDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerRangeVisible)
                {
                    rows.Add(new Row<T>("Range", "rangeIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Range),
                            new Cell<T>(s => s.Channel2.Range)
                        }, false,
                        "Range", "RangeDesc", null, parametricUnitGetters));
                }
                if (App.Options.IsMarkerStandardDeviationVisible)
                {
                    rows.Add(new Row<T>("StandardDeviationAbbr", "sdIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.StandardDeviation),
                            new Cell<T>(s => s.Channel2.StandardDeviation)
                        }, false,
                        "StandardDeviation", "StandardDeviationDesc", null, parametricUnitGetters));
                }
                // MVC is multiplied by 100 to show it as a percentage, so a stored 0.42 displays
                // as 42 under the % unit. No unit getters are passed because the unit is fixed.
                if (App.Options.IsMarkerMvcVisible)
                {
                    rows.Add(new Row<T>("MVC", "scoreIcon", "0.#", "%",
                        new[] {
                            new Cell<T>(s => s.Channel1.Mvc * 100),
                            new Cell<T>(s => s.Channel2.Mvc * 100)
                        }, false,
                        "MVC", "MVCDesc", null, null));
                }
                // Power has no icon and no unit, and the format "0" drops decimals, so 12.6 shows
                // as 13.
                if (App.Options.IsMarkerPowerVisible)
                {
                    rows.Add(new Row<T>("Power", default(string), "0", default(string),
                        new[] {
                            new Cell<T>(s => s.Channel1.Power),
                            new Cell<T>(s => s.Channel2.Power)
                        }, false,
                        "Power", "PowerDesc", null, null));
                }
                // This row is added unconditionally, so the table is never empty even when every
                // marker is hidden. It has one cell because total time belongs to the whole
                // session, not to a channel.
                rows.Add(new Row<T>("TotalTime", "clockIcon", default(string), default(string),
                    new[] {
                        new Cell<T>(s => s.TotalTime.ToMinutesSeconds(), 2)
                    }, false,
                    null, null, null, null));
                return rows.ToArray();
            }
            else
            {
                // These fallback rows pass null for the description keys and unit getters that the
                // new-feature rows supply.
                return new Row<T>[] {
                    new Row<T>("Average", "workIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Average),
                            new Cell<T>(s => s.Channel2.Average)
                        }, false, null, null, null, null),
                    new Row<T>("Peak", "peakIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Peak),
                            new Cell<T>(s => s.Channel2.Peak)
                        }, false, null, null, null, null),
                    new Row<T>("Minimum", "minimumIcon", "0.#", "µV",
                        new[] {
                            new Cell<T>(s => s.Channel1.Minimum),
                            new Cell<T>(s => s.Channel2.Minimum)
                        }, false, null, null, null, null),
                    new Row<T>("TotalTime", "clockIcon", default(string), default(string),
                        new[] {
                            new Cell<T>(s => s.TotalTime.ToMinutesSeconds(), 2)
                        }, false, null, null, null, null)
                };
            }
        }
    }
}
