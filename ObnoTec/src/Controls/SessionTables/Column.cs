/*
 * Defines a table column over a context T, whose header text and visibility are worked out from
 * that context each time they are asked for.
 */
using System;

namespace ObnoTec.Controls.SessionTables
{
    public class Column<T>
    {
        private Func<T, bool> visible;

        private Func<T, string> header;

        /// <summary>
        /// A fixed header is wrapped in a lambda that ignores the context.
        /// </summary>
        public Column(string header, Func<T, bool> visible = null)
            : this(_ => header, visible)
        {
        }

        public Column(Func<T, string> header, Func<T, bool> visible = null)
        {
            this.visible = visible;
            this.header = header;
        }

        public string Header(T context)
        {
            return header(context);
        }

        public bool IsVisible(T context)
        {
            // When no predicate is given, the column counts as visible for every context.
            return visible == null || visible(context);
        }

    }
}
