/*
 * Describes one row of a session table: its label, icon, number format, fixed and per-session unit
 * getters, tooltip text and the cells that fill its columns. An optional predicate, checked
 * through Has, can limit the row to certain sessions.
 */
using System;

namespace ObnoTec.Controls.SessionTables
{
    public class Row<T>
    {
        public string Header { get; set; }

        public string Units { get; set; }

        public UnitGetter[] ParametricUnits { get; set; }

        public string Format { get; set; }

        public string Icon { get; set; }

        public bool IsHeader { get; set; }

        public string TooltipHeader { get; set; }

        public string TooltipText { get; set; }

        public Cell<T>[] Cells { get; set; }

        private Func<T, bool> has;

        public Row(
            string header,
            string icon = null,
            string format = null,
            string units = null,
            Cell<T>[] cells = null,
            bool isHeader = false,
            string tooltipHeader = null,
            string tooltipText = null,
            Func<T, bool> has = null,
            UnitGetter[] parametricUnits = null)
        {
            Header = header;
            Format = format;
            Units = units;
            ParametricUnits = parametricUnits;
            Icon = icon;
            IsHeader = isHeader;
            TooltipHeader = tooltipHeader;
            TooltipText = tooltipText;
            // A missing cell list becomes an empty array, so callers can enumerate Cells without a
            // null check.
            Cells = cells ?? new Cell<T>[] { };
            this.has = has;
        }

        /// <summary>
        /// When no predicate is given, the row applies to every session.
        /// </summary>
        public bool Has(T session) => has == null || has(session);

        public delegate string UnitGetter(T session);
    }
}
