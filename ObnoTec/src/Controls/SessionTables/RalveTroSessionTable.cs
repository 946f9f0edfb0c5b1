/*
 * Builds the post-session summary for one RalveTro session by choosing, from the session's Type,
 * one or two of five table layouts. It renders that choice either as a flow-document Table or as a
 * WPF Grid. All five layouts are built once in the constructor; their columns, rows and cells hold
 * lambdas, so the session's values are read only when a render method runs. Both render methods
 * carry the same mode switch and must stay in step, or the printout and the screen will show
 * different tables for the same session. Their results go to shared two-column layout helpers,
 * whose third slot is always passed null.
 */
using ObnoTec.Models.Sessions;
using System.Windows.Documents;
using System.Windows.Controls;
using ObnoTec.Models;
using ObnoTec.Localization;

namespace ObnoTec.Controls.SessionTables
{
    /// <summary>
    /// Holds only the five layout definitions and no per-session state, so one instance can render
    /// any number of sessions in turn.
    /// </summary>
    public class RalveTroSessionTable : ISessionTable
    {
        /// <summary>
        /// Each field is assigned once in the constructor and never reassigned. Rendering only
        /// reads the definitions, which in turn read the session passed in.
        /// </summary>
        private SessionTable<RalveTroSession> emgTable;
        private SessionTable<RalveTroSession> emgSwallowTable;
        /// <summary>
        /// Used only for SemgStim sessions, always paired with stimTable2 as the second table.
        /// </summary>
        private SessionTable<RalveTroSession> etsTable;
        private SessionTable<RalveTroSession> stimTable1;
        /// <summary>
        /// The one layout shared by several modes: StimVsMode, SemgStim and any unlisted mode all
        /// show it as their second table. A change here appears in all of them.
        /// </summary>
        private SessionTable<RalveTroSession> stimTable2;

        public RalveTroSessionTable()
        {
            // The header text is picked per session: StimVsMode gives "STIMVSMode" and every other
            // type gives "STIMVMSMode". The second column has an empty header and holds the single
            // value cell of each row. The DutyCycle cell passes a predicate together with a label:
            // the CustomDutyCycle flag is paired with "Manual", just as the DelayTime row below
            // pairs a non-Independent channel mode with the translated NotAvailable text.
            stimTable1 = new SessionTable<RalveTroSession>(new[]
            {
                new Column<RalveTroSession>(
                    (s) => s.Type == RalveTroMode.Stim ? "STIMVSMode" : "STIMVMSMode"),
                new Column<RalveTroSession>("")
            }, new[]
            {
                new Row<RalveTroSession>("DutyCycle", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => RalveTroHelper.FormatDutyCycle(s), 1,
                        (s) => s.Flags.HasFlag(RalveTroSessionFlags.CustomDutyCycle), "Manual")}),

                new Row<RalveTroSession>("RampUpRampDown", format: "0.#", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => s.RampUp, 1)}),

                new Row<RalveTroSession>("Frequency", units: "pps", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Frequency, 1)}),

                new Row<RalveTroSession>("PulseWidth", units: "µs",  cells: new[]{
                    new Cell<RalveTroSession>(s => s.PulseWidth, 1)}),

                new Row<RalveTroSession>("TreatmentDuration", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TotalTime.ToMinutesSeconds(), 1)}),

                new Row<RalveTroSession>("Mode", cells: new []{
                    new Cell<RalveTroSession>(s => Translate.String("RalveTro_" + s.ChannelMode.ToString()), 1)}),
            }, true);

            // The header is a three-way choice: StimVsMode gives "STIMVSMode", SemgStim gives
            // "SEMGSTIMMode", and anything else gives "STIMVMSMode". Each channel column is tied
            // to its own D1Enabled to D4Enabled flag in the session. The average level row has one
            // cell per channel. The other rows hold one cell with 4 as its count, matching the
            // four channel columns.
            stimTable2 = new SessionTable<RalveTroSession>(new[]
            {
                new Column<RalveTroSession>(
                    (s) => s.Type == RalveTroMode.Stim ? "STIMVSMode" : s.Type == RalveTroMode.Ets ? "SEMGSTIMMode" : "STIMVMSMode"),
                new Column<RalveTroSession>("Ch1", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel1Active); }),
                new Column<RalveTroSession>("Ch2", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel2Active); }),
                new Column<RalveTroSession>("Ch3", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel3Active); }),
                new Column<RalveTroSession>("Ch4", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel4Active); }),
            }, new[]
            {
                new Row<RalveTroSession>("AvgmALevel", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.AvgStim1, 1),
                    new Cell<RalveTroSession>(s => s.AvgStim2, 1),
                    new Cell<RalveTroSession>(s => s.AvgStim3, 1),
                    new Cell<RalveTroSession>(s => s.AvgStim4, 1)}),

                new Row<RalveTroSession>("DelayTime", format: "0.#", units: "s", cells: new []{
                    new Cell<RalveTroSession>(s => s.Delay, 4, s => s.ChannelMode != RalveTroChannelMode.Continuous, Translate.String("NotAvailable"))},
                    has: s => s.Type.IsVms()),

                new Row<RalveTroSession>("Frequency", units: "pps", cells: new []{
                    new Cell<RalveTroSession>(s => s.Frequency, 4)},
                    has: s => s.Type == RalveTroMode.Ets),

                new Row<RalveTroSession>("PulseWidth", units: "µs", cells: new []{
                    new Cell<RalveTroSession>(s => s.PulseWidth, 4)},
                    has: s => s.Type == RalveTroMode.Ets),
            }, true);

            // Used only for SemgMode. It covers two channels, and each measured row has one cell
            // per channel. TreatmentDuration is a single cell with 2 as its count, matching the
            // two channel columns.
            emgTable = new SessionTable<RalveTroSession>(new[]
            {
                new Column<RalveTroSession>("SEMGMode"),
                new Column<RalveTroSession>("Ch1", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel1Active); }),
                new Column<RalveTroSession>("Ch2", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel2Active); })
            }, new[]
            {
                new Row<RalveTroSession>("MaxThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MaxThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MaxThrs, 1)}),

                new Row<RalveTroSession>("MinThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MinThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MinThrs, 1)}),

                new Row<RalveTroSession>("AvgThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgThrs, 1)}),

                new Row<RalveTroSession>("MaxWork", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MaxWork, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MaxWork, 1)}),

                new Row<RalveTroSession>("AvgWork", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgWork, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgWork, 1)}),

                new Row<RalveTroSession>("AvgBaseline", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgBaseline, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgBaseline, 1)}),

                new Row<RalveTroSession>("TimeAboveThreshold", units: "%", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.TimeAboveThreshold, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.TimeAboveThreshold, 1)}),

                new Row<RalveTroSession>("AvgWorkMaxWorkRatio", units: "%", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.WorkRatio, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.WorkRatio, 1)}),

                new Row<RalveTroSession>("TreatmentDuration", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TotalTime.ToMinutesSeconds(), 2)}),
            }, true);

            // Used only for SemgSwt. It matches emgTable except that it drops the MaxWork and
            // AvgWork rows and adds the session-wide trial goal and trials achieved, each as one
            // cell with 2 as its count.
            emgSwallowTable = new SessionTable<RalveTroSession>(new[]
            {
                new Column<RalveTroSession>("SEMGSTMode"),
                new Column<RalveTroSession>("Ch1", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel1Active); }),
                new Column<RalveTroSession>("Ch2", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel2Active); })
            }, new[]
            {
                new Row<RalveTroSession>("MaxThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MaxThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MaxThrs, 1)}),

                new Row<RalveTroSession>("MinThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MinThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MinThrs, 1)}),

                new Row<RalveTroSession>("AvgThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgThrs, 1)}),

                new Row<RalveTroSession>("AvgBaseline", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgBaseline, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgBaseline, 1)}),

                new Row<RalveTroSession>("TimeAboveThreshold", units: "%", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.TimeAboveThreshold, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.TimeAboveThreshold, 1)}),

                new Row<RalveTroSession>("AvgWorkMaxWorkRatio", units: "%", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.WorkRatio, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.WorkRatio, 1)}),

                new Row<RalveTroSession>("SwallowTrialGoal", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TrialsGoal, 2)}),

                new Row<RalveTroSession>("SwallowTrialAchieved", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TrialsAchieved, 2)}),

                new Row<RalveTroSession>("TreatmentDuration", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TotalTime.ToMinutesSeconds(), 1)}),
            }, true);

            // Used only for SemgStim, ahead of stimTable2. The rest row reads each channel's
            // AvgBaseline under the label "AvgRest". The ramp row reads RampDown only. The
            // trigger, stim, rest and duration rows are session-wide single cells with 2 as their
            // count.
            etsTable = new SessionTable<RalveTroSession>(new[]
            {
                new Column<RalveTroSession>("SEMGSTIMMode"),
                new Column<RalveTroSession>("Ch1", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel1Active); }),
                new Column<RalveTroSession>("Ch2", (s) => { return s.Flags.HasFlag(RalveTroSessionFlags.Channel2Active); })
            }, new[]
            {
                new Row<RalveTroSession>("MaxThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MaxThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MaxThrs, 1)}),

                new Row<RalveTroSession>("MinThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MinThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MinThrs, 1)}),

                new Row<RalveTroSession>("AvgThreshold", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgThrs, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgThrs, 1)}),

                new Row<RalveTroSession>("MaxWork", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.MaxWork, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.MaxWork, 1)}),

                new Row<RalveTroSession>("AvgWork", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgWork, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgWork, 1)}),

                new Row<RalveTroSession>("AvgRest", format: "0.#", cells: new[]{
                    new Cell<RalveTroSession>(s => s.Channel1.AvgBaseline, 1),
                    new Cell<RalveTroSession>(s => s.Channel2.AvgBaseline, 1)}),

                new Row<RalveTroSession>("TriggeredTrials", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TriggeredTrials, 2)}),

                new Row<RalveTroSession>("AvgTriggerTime", format: "0.#", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => s.AverageTriggerTime, 2)}),

                new Row<RalveTroSession>("StimTime", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => s.WorkTime, 2)}),

                new Row<RalveTroSession>("RestTime", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => s.RestTime, 2)}),

                new Row<RalveTroSession>("TreatmentDuration", cells: new[]{
                    new Cell<RalveTroSession>(s => s.TotalTime.ToMinutesSeconds(), 2)}),

                new Row<RalveTroSession>("RampTime", format: "0.#", units: "s", cells: new[]{
                    new Cell<RalveTroSession>(s => s.RampDown, 2)}),
            }, true);
        }

        /// <summary>
        /// The context must be a RalveTroSession. Any other object makes the cast throw
        /// InvalidCastException, and null fails when Type is read. The method renders one or two
        /// tables for the mode and hands them to the shared layout helper.
        /// </summary>
        public Table CreateDocumentTable(object context)
        {
            Table table1 = null;
            Table table2 = null;
            Table table3 = null;

            // Each case casts the context again rather than keeping one typed local. Every branch
            // sets table1, and only the stimulation-bearing modes set table2.
            switch (((RalveTroSession)context).Type)
            {
                case RalveTroMode.Stim:
                    table1 = stimTable1.CreateDocumentTable((RalveTroSession)context);
                    table2 = stimTable2.CreateDocumentTable((RalveTroSession)context);
                    break;
                case RalveTroMode.Emg:
                    table1 = emgTable.CreateDocumentTable((RalveTroSession)context);
                    break;
                case RalveTroMode.Ets:
                    table1 = etsTable.CreateDocumentTable((RalveTroSession)context);
                    table2 = stimTable2.CreateDocumentTable((RalveTroSession)context);
                    break;
                case RalveTroMode.EmgSwallows:
                    table1 = emgSwallowTable.CreateDocumentTable((RalveTroSession)context);
                    break;
                // Any Type not listed above, including values added to the enum later, is laid out
                // like StimVsMode: both stim tables.
                default:
                    table1 = stimTable1.CreateDocumentTable((RalveTroSession)context);
                    table2 = stimTable2.CreateDocumentTable((RalveTroSession)context);
                    break;
            }

            // table3 is never assigned, so it is always null. In SemgMode and SemgSwt, table2 is
            // null as well. In those cases the helper receives a single table.
            return SessionTable.CreateTwoColumnTwoRowTable(table1, table2, table3);
        }

        /// <summary>
        /// Mirrors CreateDocumentTable for on-screen display, using each layout's Grid renderer
        /// instead. The case-to-table pairing must be the same as above so that screen and print
        /// agree. The same cast rules apply to the context.
        /// </summary>
        public Grid CreateControlTable(object context)
        {
            Grid g1 = null;
            Grid g2 = null;
            Grid g3 = null;

            switch (((RalveTroSession)context).Type)
            {
                case RalveTroMode.Stim:
                    g1 = stimTable1.CreateControlTable((RalveTroSession)context);
                    g2 = stimTable2.CreateControlTable((RalveTroSession)context);
                    break;
                case RalveTroMode.Emg:
                    g1 = emgTable.CreateControlTable((RalveTroSession)context);
                    break;
                case RalveTroMode.Ets:
                    g1 = etsTable.CreateControlTable((RalveTroSession)context);
                    g2 = stimTable2.CreateControlTable((RalveTroSession)context);
                    break;
                case RalveTroMode.EmgSwallows:
                    g1 = emgSwallowTable.CreateControlTable((RalveTroSession)context);
                    break;
                // As in the document path, unlisted types fall back to both stim tables.
                default:
                    g1 = stimTable1.CreateControlTable((RalveTroSession)context);
                    g2 = stimTable2.CreateControlTable((RalveTroSession)context);
                    break;
            }
            // g3 is always null here too, and g2 is null for SemgMode and SemgSwt.
            return SessionTable.CreateTwoColumnTwoRowGrid(g1, g2, g3);
        }

        /// <summary>
        /// Returns the same three strings whatever the session mode. A new array is built on every
        /// call, so a caller that changes the result does not affect later calls.
        /// </summary>
        public string[] GetHeaders()
        {
            return new string[] { "Emg", "[Ets] [And] [Stim]","Time" };
        }
    }
}
