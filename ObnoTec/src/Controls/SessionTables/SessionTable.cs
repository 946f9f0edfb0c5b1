/*
 * Provides static helpers shared by the session tables: wrapping text in a document cell, placing
 * two or three finished tables side by side in a flow document or a Grid, and creating a table
 * class by name. The two-row layouts build the two-column layout first. They then stretch the left
 * item down both rows, so the bottom item lands under the right one.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec.Controls.SessionTables
{
    public abstract class SessionTable
    {
        public static TableCell CreateCell(string text)
        {
            var cell = new TableCell();
            var paragraph = new Paragraph();
            var value = new Run(text);

            paragraph.Inlines.Add(value);
            cell.Blocks.Add(paragraph);

            return cell;
        }

        public static Table CreateTwoColumnTable(Table left, Table right)
        {
            var twoColumnTable = new Table()
            {
                Columns =
                {
                    new TableColumn(),
                    new TableColumn()
                }
            };

            var body = new TableRowGroup();
            var row = new TableRow();

            var leftCell = new TableCell();
            var rightCell = new TableCell();

            if (left != null)
            {
                leftCell.Blocks.Add(left);
            }

            if (right != null)
            {
                rightCell.Blocks.Add(right);
            }

            row.Cells.Add(leftCell);
            row.Cells.Add(rightCell);

            body.Rows.Add(row);

            twoColumnTable.RowGroups.Add(body);
            return twoColumnTable;
        }

        /// <summary>
        /// Because the left cell spans both rows, the bottom row's single cell falls into the
        /// second column, under the right table. A null bottom still adds an empty cell.
        /// </summary>
        public static Table CreateTwoColumnTwoRowTable(Table left, Table right, Table bottom)
        {
            var twoColumnTable = CreateTwoColumnTable(left, right);

            var bottomRow = new TableRow();
            var bottomCell = new TableCell();

            if (bottom != null)
            {
                bottomCell.Blocks.Add(bottom);
            }

            bottomRow.Cells.Add(bottomCell);

            twoColumnTable.RowGroups.First().Rows.First().Cells.First().RowSpan = 2;
            twoColumnTable.RowGroups.First().Rows.Add(bottomRow);

            return twoColumnTable;
        }

        public static Grid CreateTwoColumnGrid(Grid left, Grid right)
        {
            var grid = new Grid();

            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            if (left != null)
            {
                grid.AddChild(0, 0, left);
            }

            if (right != null)
            {
                grid.AddChild(0, 1, right);
            }

            return grid;
        }

        public static Grid CreateTwoColumnTwoRowGrid(Grid left, Grid right, Grid bottom)
        {
            var grid = CreateTwoColumnGrid(left, right);

            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            // When left is null, nothing spans the second row. Bottom still goes to column 1,
            // leaving column 0 of that row empty.
            if (left != null)
            {
                Grid.SetRowSpan(left, 2);
            }
            if (bottom != null)
            {
                grid.AddChild(1, 1, bottom);
            }

            return grid;
        }

        /// <summary>
        /// The type name is built from the given type's Name, so a type named X yields
        /// ObnoTec.Controls.SessionTables.XTable. Without an assembly name, Type.GetType searches
        /// only the calling assembly and mscorlib and returns null on a miss, which makes
        /// CreateInstance throw. The target class needs a public parameterless constructor and must
        /// implement ISessionTable, or the cast throws.
        /// </summary>
        public static ISessionTable CreateTableForType(Type type)
        {
            return (ISessionTable)Activator.CreateInstance(Type.GetType($"ObnoTec.Controls.SessionTables.{type.Name}Table"));
        }
    }
}
