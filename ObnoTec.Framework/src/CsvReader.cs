/*
 * Reads delimited text into arrays of unescaped cells. Physical lines are joined while a quoted
 * field is still open, and comma or semicolon is picked as the separator from the first record.
 * Rows are produced lazily and the underlying reader is closed after the last row is yielded, so
 * the rows can be enumerated only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace ObnoTec
{

    public class CsvReader : IDisposable
    {

        /// <summary>
        /// Splits on a separator only when an even number of quotes follows it to the end of the
        /// line, which means the separator lies outside any quoted field.
        /// </summary>
        private static readonly Regex commaSplitter = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
        private static readonly Regex semicolonSplitter = new Regex(";(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");

        private TextReader reader;

        /// <summary>
        /// Drops escaped doubled quotes first; an odd count of remaining quotes then means a quoted
        /// field is still open and the next line belongs to the same record.
        /// </summary>
        private static bool continueLine(string line)
        {
            line = line.Replace("\"\"", "");
            var num = 0;

            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                    num += 1;
            }

            return (num % 2) == 1;
        }

        public CsvReader(Stream stream)
        {
            reader = new StreamReader(stream);
        }

        public CsvReader(string fileName) : this(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
        }

        public IEnumerable<string[]> RowEnumerator
        {
            get
            {
                Regex splitter = null;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    while (continueLine(line))
                    {
                        var nextLine = reader.ReadLine();
                        if (nextLine == null)
                            break;

                        // The lines are rejoined with "\n", the same newline that Csv.Escape
                        // quotes on save.
                        line = line + "\n" + nextLine;
                    }

                    if (splitter == null)
                    {
                        // auto detect csv separator
                        var inQuotedString = false;
                        // Scans the first record for the first ';' or ',' outside quotes, skipping
                        // a doubled quote as a literal. A record with no such character falls back
                        // to comma, and the choice holds for every later row.
                        for (int i = 0; i < line.Length; i++)
                        {
                            if (!inQuotedString)
                            {
                                if ((line[i] == ';') || (line[i] == ','))
                                {
                                    splitter = line[i] == ';' ? semicolonSplitter : commaSplitter;
                                    break;
                                }
                            }
                            if (line[i] == '"')
                            {
                                if ((line.Length > (i + 1)) && (line[i + 1] == '"'))
                                    i++;
                                else
                                    inQuotedString = !inQuotedString;
                            }
                        }

                        if (splitter == null)
                        {
                            splitter = commaSplitter;
                        }
                    }

                    // Quoted cells keep their surrounding quotes through the split and are
                    // unescaped afterwards.
                    var cells = splitter.Split(line);

                    for (var i = 0; i < cells.Length; i++)
                    {
                        cells[i] = Csv.Unescape(cells[i]);
                    }
                    
                    yield return cells;
                }

                reader.Close();
            }
        }

        public void Dispose()
        {
            if (reader != null)
                reader.Dispose();
        }

    }

}
