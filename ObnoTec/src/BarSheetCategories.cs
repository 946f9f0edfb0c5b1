/*
 * The bar-sheet model that BarSheet lays out: a Category is a block of rows with a header, a Row
 * is one bar line charting one or two statistics, and a Number is a statistic shown as text for
 * the selected entry. The statistics are named as in HomeReportEntry, whose lists EntrySet holds,
 * so a path such as "Values.Channel1" + ".WorkAverage" reaches the twelve monthly work averages and
 * "Selected.Channel1.WorkAverage" the selected day's value. Colors and icons are application
 * resource keys. BarSheetCategories holds the category sets of the home, device and progress
 * reports.
 */
using ObnoTec.Controls;
using ObnoTec.Converters;
using System;
using System.Windows.Data;

namespace ObnoTec
{
    /// <summary>
    /// Describes bar-sheet layouts as static objects: each Category holds a path format, a header,
    /// and arrays of Row and Number, and each Row or Number turns a data path into a WPF Binding
    /// when asked. A caller formats a category's Path with a data name through GetPath, then passes
    /// the result to a row or number binding method, which appends the statistic's property name.
    /// The private factories and fields build the categories, and the six public arrays list them
    /// in display order.
    /// </summary>
    public class Category
    {
        /// <summary>
        /// Format of the data path; {0} is the name of the data (Values, Details or Selected).
        /// </summary>
        public string Path { get; set; } = "{0}";
        public string Header { get; set; }
        public string Icon { get; set; }
        public string Tooltip { get; set; }
        public Row[] Rows { get; set; }
        public Number[] Numbers { get; set; }

        /// <summary>
        /// With the default "{0}" the name passes through unchanged, and Emg's "{0}.Channel1" with
        /// "Values" gives "Values.Channel1". A Path with no placeholder, such as EmgExtended's
        /// "stats.Channel1", ignores the name.
        /// </summary>
        public string GetPath(string name)
        {
            return string.Format(Path, name);
        }
    }

    public class Row
    {
        /// <summary>
        /// One converter instance is shared by every row's per-column value bindings.
        /// </summary>
        private static readonly EmptyOnZeroConverter emptyOnZero = new EmptyOnZeroConverter();

        public RowType Type { get; set; }
        public string Property1 { get; set; }
        public string Property2 { get; set; }
        public string Color1 { get; set; }
        public string Color2 { get; set; }
        public string Units { get; set; }
        public string Icon { get; set; }
        public double Height { get; set; } = 1;
        /// <summary>
        /// Horizontal grid cells: a single bar gets none, two bars are split at the middle.
        /// </summary>
        public int BarCount => Type == RowType.Single ? 1 : 2;

        /// <summary>
        /// For example, "Selected.Channel1" with Property1 "WorkAverage" binds to
        /// "Selected.Channel1.WorkAverage".
        /// </summary>
        public Binding GetBinding1(string path) => new Binding(path + "." + Property1);
        /// <summary>
        /// Only meaningful for rows that set Property2, which here are the Double and Overlapping
        /// rows.
        /// </summary>
        public Binding GetBinding2(string path) => new Binding(path + "." + Property2);

        /// <summary>
        /// Bar 0 picks Property1 and any other bar picks Property2, and column indexes that
        /// statistic's list. So "Values.Channel1", bar 1 and column 3 give
        /// "Values.Channel1.RestAverage[3]".
        /// </summary>
        public Binding GetBindingForValues(string path, int bar, int column)
        {
            return new Binding(string.Format("{0}.{1}[{2}]", path, bar == 0 ? Property1 : Property2, column)) { Converter = emptyOnZero };
        }
    }

    public class Number
    {
        /// <summary>
        /// Formats by runtime type: a TimeSpan of 1 h 5 min gives "1:05", a double 12.34 gives
        /// "12.3", any other value uses ToString, and null stays null.
        /// </summary>
        private static readonly LambdaConverter<Func<object, string>> format = new LambdaConverter<Func<object, string>>(
            v => v is TimeSpan t ? t.ToString(@"h\:mm") : v is double d ? d.ToString("0.#") : v?.ToString());

        /// <summary>
        /// The statistic's property name, also the translation key of its tooltip.
        /// </summary>
        public string Path { get; set; }
        public string Icon { get; set; }
        public string Color { get; set; }

        /// <summary>
        /// For example, "Selected.Channel1" with Path "Peak" binds to "Selected.Channel1.Peak".
        /// </summary>
        public Binding GetBinding(string path) => new Binding(path + "." + Path) { Converter = format };
    }

    public static class BarSheetCategories
    {
        /// <summary>
        /// The path puts the data name before the channel. Each call makes a new Category, and its
        /// three numbers repeat the statistics charted in the two rows.
        /// </summary>
        private static Category Emg(string channel, string header) => new Category
        {
            Path = "{0}." + channel,
            Header = header,
            Rows = new[]
            {
                new Row { Type = RowType.Overlapping, Property1 = "WorkAverage", Color1 = "workBrush", Property2 = "RestAverage", Color2 = "restBrush", Units = "µV", Icon = "workIcon" },
                new Row { Type = RowType.Single, Property1 = "Peak", Color1 = "peakBrush", Units = "µV", Icon = "peakIcon" },
            },
            Numbers = new[]
            {
                new Number { Path = "WorkAverage", Icon = "workIcon", Color = "workBrush" },
                new Number { Path = "RestAverage", Icon = "restIcon", Color = "restBrush" },
                new Number { Path = "Peak", Icon = "peakIcon", Color = "peakBrush" },
            }
        };

        /// <summary>
        /// Unlike Emg, the path is fixed at "stats." plus the channel, so GetPath ignores the name.
        /// The rows carry no icons, Numbers stays null, and a third row charts onset and release in
        /// seconds.
        /// </summary>
        private static Category EmgExtended(string channel, string header) => new Category
        {
            Path = "stats." + channel,
            Header = header,
            Rows = new[]
            {
                new Row { Type = RowType.Overlapping, Property1 = "WorkAverage", Color1 = "workBrush", Property2 = "RestAverage", Color2 = "restBrush", Units = "µV" },
                new Row { Type = RowType.Single, Property1 = "Peak", Color1 = "peakBrush", Units = "µV" },
                new Row { Type = RowType.Double, Property1 = "AverageOnset", Color1 = "workBrush", Property2 = "AverageRelease", Color2 = "restBrush", Units = "s" },
            }
        };

        /// <summary>
        /// Path stays "{0}", so these statistics are read directly under the data name. This one
        /// instance is shared by four of the public arrays.
        /// </summary>
        private static readonly Category Compliance = new Category
        {
            Header = "Compliance",
            Rows = new[]
            {
                new Row { Type = RowType.Single, Property1 = "SessionTime", Color1 = "timeBrush", Units = "min", Icon = "sessionTimeIcon" },
                new Row { Type = RowType.Single, Property1 = "AverageScore", Color1 = "scoreBrush", Units = "%", Icon = "scoreIcon" },
            },
            Numbers = new[]
            {
                new Number { Path = "SessionTime", Icon = "sessionTimeIcon", Color = "timeBrush" },
                new Number { Path = "AverageScore", Icon = "scoreIcon", Color = "scoreBrush" },
            }
        };

        /// <summary>
        /// One shared instance, used by three public arrays. The first row pairs EtsTime with
        /// EtsStimTime, while its numbers list them separately with their own icons.
        /// </summary>
        private static readonly Category Ets = new Category
        {
            Header = "Ets",
            Rows = new[]
            {
                new Row { Type = RowType.Double, Property1 = "EtsTime", Color1 = "timeBrush", Property2 = "EtsStimTime", Color2 = "stimBrush", Units = "min", Icon = "etsTimeIcon" },
                new Row { Type = RowType.Single, Property1 = "AverageThreshold", Color1 = "thresholdBrush", Units = "µV", Icon = "thresholdIcon" },
            },
            Numbers = new[]
            {
                new Number { Path = "EtsTime", Icon = "etsTimeIcon", Color = "timeBrush" },
                new Number { Path = "EtsStimTime", Icon = "stimTimeIcon", Color = "stimBrush" },
                new Number { Path = "AverageThreshold", Icon = "thresholdIcon", Color = "thresholdBrush" },
            }
        };

        /// <summary>
        /// Builds one Double row and two numbers per channel, in the order given. Stim(1, 2) gives
        /// rows AveragemA1/Stim1 and AveragemA2/Stim2, and numbers AveragemA1, Stim1, AveragemA2,
        /// Stim2.
        /// </summary>
        private static Category Stim(params int[] channels)
        {
            var rows = new Row[channels.Length];
            var numbers = new Number[channels.Length * 2];
            for (int i = 0; i < channels.Length; i++)
            {
                int n = channels[i];
                // Property names are made by appending the channel number, so channel 3 binds to
                // AveragemA3 and Stim3.
                rows[i] = new Row { Type = RowType.Double, Property1 = "AveragemA" + n, Color1 = "stimBrush", Property2 = "Stim" + n, Color2 = "timeBrush", Units = "mA", Icon = "mAIcon" };
                // The average-current number goes at index 2i and the Stim number at 2i + 1, which
                // keeps each channel's pair adjacent.
                numbers[2 * i] = new Number { Path = "AveragemA" + n, Icon = "mAIcon", Color = "stimBrush" };
                numbers[2 * i + 1] = new Number { Path = "Stim" + n, Icon = "stimIcon", Color = "timeBrush" };
            }
            return new Category { Header = "Stim", Rows = rows, Numbers = numbers };
        }

        private static readonly Category StimTime = new Category
        {
            Header = "StimTime",
            Rows = new[] { new Row { Type = RowType.Single, Property1 = "StimTime", Color1 = "timeBrush", Units = "min", Icon = "stimTimeIcon" } },
            Numbers = new[] { new Number { Path = "StimTime", Icon = "stimTimeIcon", Color = "timeBrush" } }
        };

        /// <summary>
        /// Static field initializers run in textual order, so Ets, Compliance and StimTime must
        /// stay declared above these arrays or the arrays would hold null. Those three instances
        /// are shared, so changing one changes every array that holds it.
        /// </summary>
        public static readonly Category[] Emg1EtsComplianceStim = { Emg("Channel1", "Channel1"), Ets, Compliance, Stim(1) };
        public static readonly Category[] Emg1Emg2Compliance = { Emg("Channel1", "Channel1"), Emg("Channel2", "Channel2"), Compliance };
        public static readonly Category[] EtsStimCompliance2 = { Ets, StimTime, Stim(1, 2), Compliance };
        /// <summary>
        /// Stim(1, 2, 3, 4) gives four rows and eight numbers.
        /// </summary>
        public static readonly Category[] EtsStimCompliance4 = { Ets, StimTime, Stim(1, 2, 3, 4), Compliance };
        public static readonly Category[] Emg1OnlyExtended = { EmgExtended("Channel1", "Channel1") };
        /// <summary>
        /// Both extended categories bind under "stats.", whatever data name GetPath receives.
        /// </summary>
        public static readonly Category[] Emg1Emg2Extended = { EmgExtended("Channel1", "Channel1"), EmgExtended("Channel2", "Channel2") };
    }
}
