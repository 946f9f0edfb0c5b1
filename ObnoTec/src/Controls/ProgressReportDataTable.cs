/*
 * Turns an array of work/rest sessions into one table in three forms: a read-only DataGrid that
 * this control shows, a block of separated text, and a flow-document Table for printing. All three
 * forms go through GetColumnDefinitions, which decides which columns exist and what their headers
 * say. They also go through CreateRows, which formats each session into a DataRow of ready-made
 * strings. The DataGrid reads each cell by binding to a DataRow property name, while both exports
 * read it through DataRow.GetValue with the same name. Second-channel columns and values appear
 * only when hasTwoChannels is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;


using ObnoTec.Communication;
using ObnoTec.Models;
using ObnoTec.Models.Sessions;

namespace ObnoTec.Controls
{
    public class ProgressReportDataTable : UserControl
    {
        private readonly WorkRestSession[] sessions;
        private readonly bool hasTwoChannels;

        /// <summary>
        /// Builds the grid once from the sessions passed in. The rows are copied into DataRow
        /// objects here, so changing the array later does not change what the grid shows.
        /// </summary>
        public ProgressReportDataTable(WorkRestSession[] sessions, bool hasTwoChannels)
        {
            this.sessions = sessions;
            this.hasTwoChannels = hasTwoChannels;

            DataGrid dataGrid = new DataGrid
            {
                IsReadOnly = true,
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                CanUserReorderColumns = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                AlternatingRowBackground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),
                FontSize = 11,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            // Each column binds to the DataRow property with the same name. Its width is either a
            // fixed value or Auto, as ColumnDef decided.
            foreach (var col in GetColumnDefinitions(sessions, hasTwoChannels))
            {
                dataGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = col.Header,
                    Binding = new System.Windows.Data.Binding(col.PropertyName),
                    Width = col.Width
                });
            }

            // ItemsSource is a List of DataRow built here, so the grid shows a snapshot of the
            // sessions at construction time.
            dataGrid.ItemsSource = CreateRows(sessions, hasTwoChannels);
            Content = dataGrid;
        }

        /// <summary>
        /// Writes a header line, then one line per session, with cells joined by the separator that
        /// Csv.GetSeparator returns. Cells come from GetValue, so a null or unknown value becomes
        /// an empty field, and every line has exactly as many fields as there are columns.
        /// </summary>
        public static string GetTsvText(WorkRestSession[] sessions, bool hasTwoChannels)
        {
            var columns = GetColumnDefinitions(sessions, hasTwoChannels);
            var rows = CreateRows(sessions, hasTwoChannels);
            var sep = Csv.GetSeparator();

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(sep.ToString(), columns.Select(c => c.Header)));
            foreach (var row in rows)
                sb.AppendLine(string.Join(sep.ToString(), columns.Select(c => row.GetValue(c.PropertyName))));
            return sb.ToString();
        }

        /// <summary>
        /// Builds a printable table with the same columns and rows as the grid. It has a header row
        /// group shaded light gray with bold text, then a body row group in which every second row
        /// gets the same 245,245,245 shade as the on-screen grid. The widths from ColumnDef are not
        /// used here.
        /// </summary>
        public static System.Windows.Documents.Table CreateDocumentTable(WorkRestSession[] sessions, bool hasTwoChannels)
        {
            var columns = GetColumnDefinitions(sessions, hasTwoChannels);
            var rows = CreateRows(sessions, hasTwoChannels);

            var table = new System.Windows.Documents.Table
            {
                CellSpacing = 0,
                BorderBrush = System.Windows.Media.Brushes.Black,
                BorderThickness = new System.Windows.Thickness(0.5),
                FontSize = 8
            };

            // Adds one TableColumn per column definition, so the column count matches the number
            // of cells added to each row.
            foreach (var col in columns)
                table.Columns.Add(new System.Windows.Documents.TableColumn());

            var headerGroup = new System.Windows.Documents.TableRowGroup();
            var headerRow = new System.Windows.Documents.TableRow { Background = System.Windows.Media.Brushes.LightGray };
            foreach (var col in columns)
            {
                headerRow.Cells.Add(new System.Windows.Documents.TableCell(
                    new System.Windows.Documents.Paragraph(new System.Windows.Documents.Bold(
                        new System.Windows.Documents.Run(col.Header)))
                    { Margin = new System.Windows.Thickness(2), FontSize = 7 })
                {
                    BorderBrush = System.Windows.Media.Brushes.Gray,
                    BorderThickness = new System.Windows.Thickness(0.5),
                    Padding = new System.Windows.Thickness(2)
                });
            }
            headerGroup.Rows.Add(headerRow);
            table.RowGroups.Add(headerGroup);

            var bodyGroup = new System.Windows.Documents.TableRowGroup();
            // alt starts false, so the first body row is unshaded and the second, fourth and later
            // even rows are shaded.
            bool alt = false;
            foreach (var row in rows)
            {
                var tableRow = new System.Windows.Documents.TableRow();
                if (alt)
                    tableRow.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245));

                foreach (var col in columns)
                {
                    string value = row.GetValue(col.PropertyName);
                    tableRow.Cells.Add(new System.Windows.Documents.TableCell(
                        new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(value))
                        { Margin = new System.Windows.Thickness(2), FontSize = 7 })
                    {
                        BorderBrush = System.Windows.Media.Brushes.Gray,
                        BorderThickness = new System.Windows.Thickness(0.5),
                        Padding = new System.Windows.Thickness(1)
                    });
                }
                bodyGroup.Rows.Add(tableRow);
                alt = !alt;
            }
            table.RowGroups.Add(bodyGroup);

            return table;
        }

        /// <summary>
        /// Describes one column for the grid and both exports. It holds the visible header text,
        /// the DataRow property name used to find the cell, and a width that only the DataGrid
        /// uses.
        /// </summary>
        private class ColumnDef
        {
            public string Header { get; }
            public string PropertyName { get; }
            public DataGridLength Width { get; }

            public ColumnDef(string header, string propertyName, double? fixedWidth = null)
            {
                Header = header;
                PropertyName = propertyName;
                // A null fixedWidth gives Auto sizing. Otherwise the value becomes a fixed
                // DataGridLength, for example 30 for the "#" column.
                Width = fixedWidth != null ? new DataGridLength(fixedWidth.Value) : DataGridLength.Auto;
            }
        }

        /// <summary>
        /// Holds one table row in which every cell is already a display string, so none of the
        /// three outputs formats numbers itself.
        /// </summary>
        private class DataRow
        {
            public string Number { get; set; }
            public string Date { get; set; }
            public string Condition { get; set; }
            public string Ch1WorkAvg { get; set; }
            public string Ch1RestAvg { get; set; }
            public string Ch1WorkDev { get; set; }
            public string Ch1Peak { get; set; }
            public string Ch1Min { get; set; }
            public string Ch1Onset { get; set; }
            public string Ch1Release { get; set; }
            public string Ch2WorkAvg { get; set; }
            public string Ch2RestAvg { get; set; }
            public string Ch2WorkDev { get; set; }
            public string Ch2Peak { get; set; }
            public string Ch2Min { get; set; }
            public string Ch2Onset { get; set; }
            public string Ch2Release { get; set; }
            public string QoL { get; set; }
            public string Angle { get; set; }
            public string Force { get; set; }

            /// <summary>
            /// Maps a column's property name to its text for the exports, returning empty text both
            /// for a null value and for an unknown name. A new column needs its name to match a
            /// property for the DataGrid binding and a case here for the exports, or it will show
            /// in one form and stay blank in the other.
            /// </summary>
            public string GetValue(string propertyName)
            {
                switch (propertyName)
                {
                    case "Number": return Number ?? "";
                    case "Date": return Date ?? "";
                    case "Condition": return Condition ?? "";
                    case "Ch1WorkAvg": return Ch1WorkAvg ?? "";
                    case "Ch1RestAvg": return Ch1RestAvg ?? "";
                    case "Ch1WorkDev": return Ch1WorkDev ?? "";
                    case "Ch1Peak": return Ch1Peak ?? "";
                    case "Ch1Min": return Ch1Min ?? "";
                    case "Ch1Onset": return Ch1Onset ?? "";
                    case "Ch1Release": return Ch1Release ?? "";
                    case "Ch2WorkAvg": return Ch2WorkAvg ?? "";
                    case "Ch2RestAvg": return Ch2RestAvg ?? "";
                    case "Ch2WorkDev": return Ch2WorkDev ?? "";
                    case "Ch2Peak": return Ch2Peak ?? "";
                    case "Ch2Min": return Ch2Min ?? "";
                    case "Ch2Onset": return Ch2Onset ?? "";
                    case "Ch2Release": return Ch2Release ?? "";
                    case "QoL": return QoL ?? "";
                    case "Angle": return Angle ?? "";
                    case "Force": return Force ?? "";
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Builds the column list in a fixed order: number, date and condition, seven first-channel
        /// columns, seven second-channel columns when hasTwoChannels is true, then quality of life,
        /// angle and force. That gives 13 columns for one channel and 20 for two.
        /// </summary>
        private static List<ColumnDef> GetColumnDefinitions(WorkRestSession[] sessions, bool hasTwoChannels)
        {
            var defs = new List<ColumnDef>();
            // Takes each channel's unit from the first session only and uses it for the whole
            // column. With no sessions, both units default to µV.
            string unit1 = sessions.Length > 0 ? sessions[0].Channel1.Unit : "µV";
            string unit2 = sessions.Length > 0 ? sessions[0].Channel2.Unit : "µV";

            defs.Add(new ColumnDef("#", "Number", fixedWidth: 30));
            defs.Add(new ColumnDef(Localization.Translate.String("Date"), "Date", fixedWidth: 80));
            defs.Add(new ColumnDef(Localization.Translate.String("Condition"), "Condition", fixedWidth: 90));

            defs.Add(new ColumnDef(Ch("Ch1", "Average", unit1, "Work"), "Ch1WorkAvg"));
            defs.Add(new ColumnDef(Ch("Ch1", "Average", unit1, "Rest"), "Ch1RestAvg"));
            defs.Add(new ColumnDef(Ch("Ch1", "AverageDeviation", unit1, "Work"), "Ch1WorkDev"));
            defs.Add(new ColumnDef(Ch("Ch1", "Peak", unit1), "Ch1Peak"));
            defs.Add(new ColumnDef(Ch("Ch1", "Minimum", unit1), "Ch1Min"));
            // Onset and release headers always use "sec", whatever the channel's unit is.
            defs.Add(new ColumnDef(Ch("Ch1", "AverageOnset", "sec"), "Ch1Onset"));
            defs.Add(new ColumnDef(Ch("Ch1", "AverageRelease", "sec"), "Ch1Release"));

            if (hasTwoChannels)
            {
                defs.Add(new ColumnDef(Ch("Ch2", "Average", unit2, "Work"), "Ch2WorkAvg"));
                defs.Add(new ColumnDef(Ch("Ch2", "Average", unit2, "Rest"), "Ch2RestAvg"));
                defs.Add(new ColumnDef(Ch("Ch2", "AverageDeviation", unit2, "Work"), "Ch2WorkDev"));
                defs.Add(new ColumnDef(Ch("Ch2", "Peak", unit2), "Ch2Peak"));
                defs.Add(new ColumnDef(Ch("Ch2", "Minimum", unit2), "Ch2Min"));
                defs.Add(new ColumnDef(Ch("Ch2", "AverageOnset", "sec"), "Ch2Onset"));
                defs.Add(new ColumnDef(Ch("Ch2", "AverageRelease", "sec"), "Ch2Release"));
            }

            defs.Add(new ColumnDef(Localization.Translate.String("QualityOfLifeFactor"), "QoL", fixedWidth: 40));
            defs.Add(new ColumnDef(Localization.Translate.String("Angle"), "Angle"));
            defs.Add(new ColumnDef(Localization.Translate.String("Force"), "Force"));

            return defs;
        }

        /// <summary>
        /// Builds a header from the channel, an optional translated phase, the translated metric
        /// and the unit in parentheses. For example, Ch1, Work, Average and µV give "Ch1 " + the
        /// translation of Work + " " + the translation of Average + " (µV)".
        /// </summary>
        private static string Ch(string channel, string metric, string unit, string phase = null)
        {
            string label = Localization.Translate.String(metric);
            if (phase != null)
                label = Localization.Translate.String(phase) + " " + label;
            return channel + " " + label + " (" + unit + ")";
        }

        /// <summary>
        /// Converts the sessions into DataRows in array order, numbering them from 1. An empty
        /// array gives an empty list, so the outputs show only headers.
        /// </summary>
        private static List<DataRow> CreateRows(WorkRestSession[] sessions, bool hasTwoChannels)
        {
            var rows = new List<DataRow>();
            int index = 1;

            foreach (var session in sessions)
            {
                // Dates use the current culture's short date format. A ConditionId of 0 leaves
                // Condition empty, and so does an id for which App.GetCondition returns null.
                var row = new DataRow
                {
                    Number = index.ToString(),
                    Date = session.Date.ToShortDateString(),
                    Condition = session.ConditionId != 0 ? App.GetCondition(session.ConditionId)?.Name ?? "" : ""
                };

                row.Ch1WorkAvg = Format(session.Channel1.WorkAverage);
                row.Ch1RestAvg = Format(session.Channel1.RestAverage);
                row.Ch1WorkDev = Format(session.Channel1.WorkAverageDeviation);
                row.Ch1Peak = Format(session.Channel1.Peak);
                row.Ch1Min = Format(session.Channel1.Minimum);
                row.Ch1Onset = FormatTime(session.Channel1.AverageOnset, session.Channel1.ValidOnsets);
                row.Ch1Release = FormatTime(session.Channel1.AverageRelease, session.Channel1.ValidReleases);

                // With one channel, the second-channel fields stay null. GetValue would turn them
                // into empty text, but their columns are not defined in that case anyway.
                if (hasTwoChannels)
                {
                    row.Ch2WorkAvg = Format(session.Channel2.WorkAverage);
                    row.Ch2RestAvg = Format(session.Channel2.RestAverage);
                    row.Ch2WorkDev = Format(session.Channel2.WorkAverageDeviation);
                    row.Ch2Peak = Format(session.Channel2.Peak);
                    row.Ch2Min = Format(session.Channel2.Minimum);
                    row.Ch2Onset = FormatTime(session.Channel2.AverageOnset, session.Channel2.ValidOnsets);
                    row.Ch2Release = FormatTime(session.Channel2.AverageRelease, session.Channel2.ValidReleases);
                }

                // A quality of life, angle or force value of zero or below is shown as an empty
                // cell, not as a number.
                row.QoL = session.QualityOfLifeFactor > 0 ? session.QualityOfLifeFactor.ToString() : "";
                row.Angle = session.Angle > 0 ? Format(session.Angle) : "";
                row.Force = session.Force > 0 ? Format(session.Force) : "";

                rows.Add(row);
                index++;
            }

            return rows;
        }

        /// <summary>
        /// Rounds to at most one decimal place, using the current culture's decimal mark. For
        /// example, 12.34 gives "12.3", 7.0 gives "7" and 0.04 gives "0".
        /// </summary>
        private static string Format(double value) => value.ToString("0.#");

        /// <summary>
        /// Returns the fixed text "&gt; 2 sec" when validCount is zero, so an average with no valid
        /// onsets or releases behind it is not shown as a real time. Otherwise it formats like
        /// Format, for example 1.26 gives "1.3".
        /// </summary>
        private static string FormatTime(double value, double validCount)
        {
            if (validCount == 0)
                return "> 2 sec";
            return value.ToString("0.#");
        }
    }
}
