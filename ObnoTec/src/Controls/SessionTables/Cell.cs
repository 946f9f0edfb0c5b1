/*
 * Describes one report table cell as a function from a row object to a value, plus an optional
 * per-row test that swaps in fixed substitute text. GetText gives a plain string, and GetTextBlock
 * gives a TextBlock with the unit in its own run. EmptyCell is the same cell, flagged empty and
 * giving no value.
 */
using System;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    /// <summary>
    /// Defines a table cell.
    /// </summary>
    /// <typeparam name="T">The type of the data in the table row</typeparam>
    public class Cell<T>
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="builder">A function to retrieve the cell value given a row.</param>
        /// <param name="span">The number of columns this cell spans.</param>
        /// <param name="has">A function to determine if the row cell should substitute <paramref name="altValue"/> instead of the value.</param>
        /// <param name="altValue">If <paramref name="has"/> returns true, this parameter substitutes the value.</param>
        public Cell(Func<T, object> builder, int span = 1, Func<T, bool> has = null, string altValue = null)
        {
            this.value = builder;
            this.isalt = has;
            this.alt = altValue;
            this.Span = span;
        }

        private Func<T, object> value;
        private Func<T, bool> isalt;
        private string alt;

        /// <summary>
        /// Gets or sets the number of columns the cell spans.
        /// </summary>
        public int Span
        { get; set; }

        /// <summary>
        /// Cells are not empty by default. <see cref="EmptyCell{T}"/> returns true.
        /// </summary>
        public virtual bool IsEmpty
        {
            get { return false; }
        }

        /// <summary>
        /// Given the parameters of the constructor, gets the resulting text.
        /// </summary>
        /// <param name="data">The data of the bound row.</param>
        /// <param name="format">The format specifier.</param>
        /// <param name="unit">The unit to append at the end of the text.</param>
        /// <returns>The resulting text.</returns>
        public string GetText(T data, string format = null, string unit = null)
        {
            // The substitute test runs first, so the value function is never called for
            // substituted rows; alt may itself be null.
            if (isalt != null && isalt(data))
            {
                return alt;
            }
            else
            {
                object item = value(data);
                // The format goes into a composite format item under the current culture. In an
                // English culture, value 12.345 with format "F1" and unit "%" gives "12.3%", with
                // no space before the unit. A null value formats as an empty string, so only the
                // unit remains.
                string itemText = string.Format(format == null ? "{0}" : ("{0:" + format + "}"), item);
                if (unit != null)
                {
                    itemText += unit;
                }

                return itemText;
            }
        }
        /// <summary>
        /// Gives the same text as GetText, except that a unit follows a space and sits in its own
        /// Run at normal weight, so only the number takes the TextBlock's weight.
        /// </summary>
        public TextBlock GetTextBlock(T data, string format = null, string unit = null)
        {
            if (isalt != null && isalt(data))
            {
                return new TextBlock() { Text = alt };
            }

            object item = value(data);
            string itemText = string.Format(format == null ? "{0}" : ("{0:" + format + "}"), item);
            if (unit != null)
            {
                return new TextBlock()
                {
                    Inlines =
                    {
                        new Run(itemText.ToString() + " "),
                        new Run(unit) { FontWeight = System.Windows.FontWeights.Normal }
                    }
                };
            }

            return new TextBlock() { Text = itemText };
        }
    }
    public class EmptyCell<T> : Cell<T>
    {
        public override bool IsEmpty
        {
            get { return true; }
        }

        /// <summary>
        /// The value function returns null, so GetText gives an empty string, or just the unit when
        /// one is passed.
        /// </summary>
        public EmptyCell(int span = 1) : base(x => null, span) { }
    }
}
