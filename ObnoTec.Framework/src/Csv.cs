/*
 * Holds a table as a list of string rows and writes it back with separators and quoting suited to
 * the current culture. The table can be built from nested sequences, from objects read through
 * CsvColumn descriptions, or from a file via CsvReader. Rows built from objects start with a
 * header of translated column names, and columns with no non-blank data can then be dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using ObnoTec.Localization;

namespace ObnoTec
{
    public class Csv
    {

        private static readonly char[] charactersToEncode = new[] { ';', ',', '"', '\n' };

        public List<List<string>> Cells { get; private set; }

        public Csv()
        {
            Cells = new List<List<string>>();
        }

        public Csv(IEnumerable<IEnumerable<string>> cells)
        {
            Cells = cells.Select(c => c.ToList()).ToList();
        }

        /// <summary>
        /// A cell whose lookup throws comes back as null from TryGetText and counts as empty during
        /// cleanup.
        /// </summary>
        public Csv(IEnumerable<object> items, CsvColumn[] columns, bool cleanupEmptyColumns)
        {
            List<List<string>> cells = new List<List<string>>();
            cells.Add(columns.Select(c => c.GetName()).ToList());

            foreach (object item in items)
            {
                cells.Add(columns.Select(c => c.TryGetText(item)).ToList());
            }
            this.Cells = cells;

            if (cleanupEmptyColumns)
            {
                CleanupEmptyColumns();
            }
        }

        public Csv(IEnumerable<object> items, params CsvColumn[] columns) : this(items, columns, true)
        {
        }

        /// <summary>
        /// Builds a two-row table for one object, names then values, keeping only the columns whose
        /// property path exists on the object's runtime type.
        /// </summary>
        public Csv(object item, params CsvColumn[] columns)
        {
            List<string> aCells, bCells;
            this.Cells = new List<List<string>>() { (aCells = new List<string>()), (bCells = new List<string>()) };
            var type = item.GetType();

            foreach (CsvColumn csvColumn in columns)
            {
                if (csvColumn.HasProperty(type))
                {
                    aCells.Add(csvColumn.GetName());
                    bCells.Add(csvColumn.TryGetText(item));
                }                
            }

            CleanupEmptyColumns();
        }

        /// <summary>
        /// Walks columns from right to left so RemoveAt does not shift indices still to be checked,
        /// and skips the header row. A column is removed when every data row is too short, null or
        /// whitespace there, so with no data rows every column is removed.
        /// </summary>
        private void CleanupEmptyColumns()
        {
            int maxCell = Cells.Max(c => c.Count);
            for (int i = maxCell - 1; i >= 0; i--)
            {
                if (Cells.Skip(1).All(c => c.Count <= i || String.IsNullOrWhiteSpace(c[i])))
                {
                    Cells.ForEach(c => c.RemoveAt(i));
                }
            }
        }

        /// <summary>
        /// Grows the table as needed by adding empty rows and padding the target row with empty
        /// strings; Set(2, 3, "x") on an empty table yields three rows, the third holding four
        /// cells.
        /// </summary>
        public void Set(int row, int column, string value)
        {
            while (row >= Cells.Count)
            {
                Cells.Add(new List<string>());
            }

            var r = Cells[row];
            while (column >= r.Count)
            {
                r.Add(String.Empty);
            }

            r[column] = value;
        }

        public void Save(string path)
        {
            var separator = GetSeparator().ToString();
            var lines = Cells.Select(c => String.Join(separator, c.Select(Escape)));

            // The UTF-8 encoding is created with a byte order mark.
            File.WriteAllLines(path, lines, new UTF8Encoding(true));
        }

        /// <summary>
        /// Rows are read inside the using block because the constructor copies them into lists
        /// before the reader is disposed.
        /// </summary>
        public static Csv FromFile(string fileName)
        {
            using (var reader = new CsvReader(fileName))
            {
                return new Csv(reader.RowEnumerator);
            }
        }

        public static char GetSeparator()
        {
            // Uses a semicolon when the current culture writes 1.5 as "1,5", so decimal commas in
            // numbers do not split cells.
            if ((1.5).ToString().Contains(','))
                return ';';

            return ',';
        }

        /// <summary>
        /// Doubles embedded quotes, then wraps the value in quotes if it contains a separator,
        /// quote or newline; ab"c becomes "ab""c", and null becomes an empty cell.
        /// </summary>
        public static string Escape(string s)
        {
            if (s == null)
                s = "";

            if (s.Contains("\""))
                s = s.Replace("\"", "\"\"");

            if (s.IndexOfAny(charactersToEncode) > -1)
                s = "\"" + s + "\"";

            return s;
        }

        /// <summary>
        /// Reverses Escape only for values that both start and end with a quote; any other value is
        /// returned unchanged.
        /// </summary>
        public static string Unescape(string s)
        {
            if (s.StartsWith("\"") && s.EndsWith("\""))
            {
                s = s.Substring(1, s.Length - 2);

                if (s.Contains("\"\""))
                    s = s.Replace("\"\"", "\"");
            }
            return s;
        }

    }

}
