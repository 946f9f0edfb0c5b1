/*
 * Helpers for building WPF content in code: table rows from plain values, grid and dock children
 * with their layout properties set, and layout of an element at a fixed size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ObnoTec
{
    public static class PresentationExtensions
    {
        /// <summary>
        /// Adds a new row at the end of the rowgroup.
        /// </summary>
        /// <param name="rowGroup">Rowgroup to add a row to.</param>
        /// <param name="cells">Cell contents.</param>
        public static void AddRow(this TableRowGroup rowGroup, params object[] cells)
        {
            TableRow row = new TableRow();
            foreach (object cell in cells)
            {
                TableCell cellObj = new TableCell();
                Paragraph paragraph = new Paragraph();
                // Each cell becomes one paragraph holding the text of its ToString.
                paragraph.Inlines.Add(new Run(cell.ToString()));
                cellObj.Blocks.Add(paragraph);
                row.Cells.Add(cellObj);
            }
            rowGroup.Rows.Add(row);
        }

        public static void AddChild(this Grid grid, int row, int column, UIElement element, int rowSpan = 0, int columnSpan = 0)
        {
            // Row 0, column 0 and a span of 1 are already the Grid defaults, so those values are
            // skipped; a span of 0 also leaves the default span of 1.
            if (row != 0)
                Grid.SetRow(element, row);
            if (column != 0)
                Grid.SetColumn(element, column);
            if (rowSpan > 1)
                Grid.SetRowSpan(element, rowSpan);
            if (columnSpan > 1)
                Grid.SetColumnSpan(element, columnSpan);
            grid.Children.Add(element);
        }

        public static void AddChild(this DockPanel panel, Dock dock, UIElement element)
        {
            DockPanel.SetDock(element, dock);
            panel.Children.Add(element);
        }

        public static void LayoutElement(this UIElement element, Size size)
        {
            // Measure, then Arrange at (0,0) with the given size, then UpdateLayout, so an element
            // outside any window gets its actual size.
            element.Measure(size);
            element.Arrange(new Rect(size));
            element.UpdateLayout();
        }
    }
}
