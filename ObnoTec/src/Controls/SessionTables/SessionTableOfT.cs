/*
 * Turns a list of columns and rows into a statistics table for one context value, either as a
 * flow-document Table for printed reports or as a styled Grid for the screen. Both builders walk
 * the data the same way. Column 0 holds the row headers, and each row's Cells map in order to
 * Columns 1 onward, with a hidden column skipped by advancing the column index. The constructor
 * reads the statisticsTable application resource and its nested styles once. The Grid builder and
 * the row-header builder reuse those styles, so an Application defining that resource must already
 * be running.
 */
using ObnoTec.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObnoTec.Controls.SessionTables
{
    /// <summary>
    /// Columns and rows are generic over the context type T, so visibility, headers, units and cell
    /// text are worked out again on every build call from the context passed in.
    /// </summary>
    public class SessionTable<T> : SessionTable
    {
        /// <summary>
        /// These styles come from the statisticsTable resource. Only the on-screen Grid path uses
        /// them; the document table gets plain default formatting.
        /// </summary>
        private Style style;
        private Style theadStyle;
        private Style tdxStyle;
        private Style thxStyle;
        private Style thStyle;
        private Style tdStyle;

        /// <summary>
        /// Index 0 is the row-header column, and a row's Cells[i] belongs to Columns[i + 1]. The
        /// list therefore needs at least one more entry than any row has cells, or the index
        /// lookups throw.
        /// </summary>
        public List<Column<T>> Columns { get; set; }

        public List<Row<T>> Rows { get; set; }

        public bool HasIcons { get; set; }

        public SessionTable(IEnumerable<Column<T>> columns, IEnumerable<Row<T>> rows, bool hasIcons = true)
        {
            Columns = columns.ToList();
            Rows = rows.ToList();
            // Icons are always off when IsRalveTro is true, whatever the caller passed.
            HasIcons = hasIcons && ObnoTec.FrameworkApplication.IsRalveTro == false;

            // FindResource throws if the key is missing. The five nested styles are looked up in
            // that style's own Resources dictionary, not application-wide.
            style = Application.Current.FindResource("statisticsTable") as Style;
            theadStyle = style.Resources["thead"] as Style;
            tdxStyle = style.Resources["tdx"] as Style;
            thxStyle = style.Resources["thx"] as Style;
            thStyle = style.Resources["th"] as Style;
            tdStyle = style.Resources["td"] as Style;
        }

        public Table CreateDocumentTable(T context)
        {
            var table = new Table() { Margin = default(Thickness), Padding = default(Thickness) };
            var body = new TableRowGroup();
            // The number of visible columns serves both as the first column's star weight and as
            // the cap for cell spans.
            var handVisible = Columns.Where(x => x.IsVisible(context)).Count();
            var head = new TableRow();

            // The first visible column gets a weight equal to the visible count, and the others
            // get 1 each. With 4 visible columns that is 4* against 3 x 1*, so the row labels take
            // 4/7 of the width.
            var noneStar = new GridLength(1, GridUnitType.Star);
            var handStar = new GridLength(handVisible, GridUnitType.Star);

            foreach (var column in Columns)
            {
                if (column.IsVisible(context))
                {
                    var firstColumn = column == Columns.First();

                    table.Columns.Add(new TableColumn() { Width = firstColumn ? handStar : noneStar });
                    // Header text is fixed as a plain string at build time. The first header is
                    // left-aligned over the row labels and the others are centered.
                    var cell = CreateCell(column.Header(context).String());
                    cell.FontWeight = FontWeights.Bold;
                    cell.TextAlignment = firstColumn ? TextAlignment.Left : TextAlignment.Center;
                    head.Cells.Add(cell);
                }
            }

            body.Rows.Add(head);
            foreach (var row in Rows)
            {
                // A row whose Has returns false for this context is left out entirely, with no
                // blank placeholder row.
                if (row.Has(context))
                {
                    var tableRow = new TableRow();

                    var headerCell = CreateCell(row.Header.String());
                    headerCell.TextAlignment = TextAlignment.Left;
                    if (row.IsHeader)
                    {
                        headerCell.FontWeight = FontWeights.Bold;
                    }

                    tableRow.Cells.Add(headerCell);
                    
                    // The index starts at 1 because column 0 is the row-header column. When a
                    // cell's column is hidden, the cell is dropped but the index still advances,
                    // so later cells stay matched to their own columns.
                    var columnCounter = 1;
                    for (var i = 0; i < row.Cells.Length; i++)
                    {
                        var cell = row.Cells[i];
                        if (Columns[columnCounter].IsVisible(context) == false)
                        {
                            columnCounter++;
                            continue;
                        }

                        // An empty cell still adds a blank TableCell, so later cells do not shift
                        // left under the wrong header.
                        if (cell.IsEmpty)
                        {
                            var emptyValue = new TableCell();
                            tableRow.Cells.Add(emptyValue);
                        }
                        else
                        {
                            var cellText = default(string);
                            // When ParametricUnits is set, it holds one function per cell index
                            // that picks units from the context. Otherwise the row's single Units
                            // value applies to every cell.
                            if (row.ParametricUnits != null)
                            {
                                cellText = cell.GetText(context, row.Format, row.ParametricUnits[i](context));
                            }
                            else
                            {
                                cellText = cell.GetText(context, row.Format, row.Units);
                            }

                            var valueCell = CreateCell(cellText);
                            valueCell.TextAlignment = TextAlignment.Center;
                            // The span is clipped to the visible columns not yet filled. With 5
                            // visible columns and 3 cells already in the row, a span of 4 becomes
                            // min(4, 5 - 3) = 2. Here the column index still advances by one per
                            // cell, not by the span.
                            if (cell.Span > 1)
                            {
                                valueCell.ColumnSpan = Math.Min(cell.Span, handVisible - tableRow.Cells.Count);
                            }
                            tableRow.Cells.Add(valueCell);
                        }

                        columnCounter++;
                    }

                    body.Rows.Add(tableRow);
                }
            }

            table.RowGroups.Add(body);
            return table;
        }

        public Grid CreateControlTable(T context)
        {
            // Grid row 0 holds the header band, and data rows start at grid row 1.
            var grid = new Grid();
            grid.Style = style;
            grid.RowDefinitions.Add(new RowDefinition());

            var head = new Border() { Style = theadStyle };
            // A single Border behind the header row gives it the thead style. It spans as many
            // columns as Columns holds, and the header cells are added over it in row 0.
            grid.AddChild(0, 0, head, columnSpan: Columns.Count);

            foreach (var column in Columns)
            {
                var isFirstColumn = column == Columns.First();
                if (column.IsVisible(context))
                {
                    // The first column sizes to its content, the row headers, and the remaining
                    // columns share the rest of the width equally.
                    grid.ColumnDefinitions.Add(new ColumnDefinition()
                    {
                        Width = isFirstColumn ? GridLength.Auto : new GridLength(1, GridUnitType.Star)
                    });

                    var textBlock = new TextBlock() { Style = thxStyle };
                    textBlock.SetBinding(TextBlock.TextProperty, Translate.Binding(column.Header(context)));

                    var border = new Border()
                    {
                        Style = thStyle,
                        Child = textBlock
                    };
                    // Each header cell goes in the column just defined, counted among visible
                    // columns only, so hidden columns leave no gap in the header row.
                    grid.AddChild(0, grid.ColumnDefinitions.Count - 1, border);
                }
                
            }
            // Only rows that are actually shown are counted, so skipped rows leave no empty grid
            // rows. Each row's grid index is this count plus one for the header.
            var gridRowCounter = 0;
            foreach (var row in Rows)
            {
                if (row.Has(context))
                {
                    grid.RowDefinitions.Add(new RowDefinition());
                    grid.AddChild(gridRowCounter + 1, 0, CreateRowHeader(row));

                    // As in the document table, cells map to Columns from index 1 onward, and a
                    // hidden column is skipped by advancing the index without adding anything.
                    var columnCounter = 1;
                    var gridColumnCounter = 1;
                    for (var cellCounter = 0; cellCounter < row.Cells.Count(); cellCounter++)
                    {
                        var cell = row.Cells[cellCounter];
                        if (Columns[columnCounter].IsVisible(context) == false)
                        {
                            columnCounter++;
                            continue;
                        }

                        // Every visible column visited gets a Border, even for an empty cell, so
                        // the row has a child at that position.
                        var border = new Border();
                        if (!cell.IsEmpty)
                        {
                            if (row.ParametricUnits != null)
                            {
                                border.Child = cell.GetTextBlock(context, row.Format, row.ParametricUnits[cellCounter](context));
                            }
                            else
                            {
                                border.Child = cell.GetTextBlock(context, row.Format, row.Units);
                            }
                        }

                        Grid.SetRow(border, gridRowCounter + 1);
                        Grid.SetColumn(border, gridColumnCounter);

                        // With columnCounter at 1 and Span 3, the border covers columns 1 to 3 and
                        // the next cell lands at column 4.
                        if (cell.Span > 1)
                        {
                            Grid.SetColumnSpan(border, cell.Span);

                            // Subtract one because the next cell should be one after the span, and the base
                            // loop increments 1 after each cell.
                            columnCounter += cell.Span - 1;
                            gridColumnCounter += cell.Span - 1;
                        }
                        grid.Children.Add(border);
                        columnCounter++;
                        gridColumnCounter++;
                    }

                    // The rest of the row is padded with blank Borders up to the visible grid
                    // column count. With 5 grid columns and a counter that ends at 3, Borders are
                    // added at columns 3 and 4.
                    while (gridColumnCounter < grid.ColumnDefinitions.Count)
                    {
                        grid.AddChild(gridRowCounter + 1, gridColumnCounter, new Border());
                        gridColumnCounter++;
                    }

                    gridRowCounter++;
                }
            }

            return grid;
        }

        /// <summary>
        /// A header row gets the thead border and the thx text style, with no icon. Any other row
        /// gets the td border holding a panel with an image and the text in the tdx style.
        /// </summary>
        private Border CreateRowHeader(Row<T> row)
        {
            var rowBorder = new Border();

            if (row.IsHeader)
            {
                var text = new TextBlock()
                {
                    Style = thxStyle,
                    TextAlignment = TextAlignment.Left
                };
                text.SetBinding(TextBlock.TextProperty, Translate.Binding(row.Header));

                rowBorder.Style = theadStyle;

                rowBorder.Child = text;
            }
            else
            {
                var innerLayout = new StackPanel();

                var image = new Image();
                // With icons on, the image shows the row's Icon resource if one is set. With icons
                // off, the image stays in the panel but is given zero width.
                if (HasIcons)
                {
                    if (row.Icon != null)
                    {
                        // FindResource throws if no resource matches the icon key, and a resource
                        // that is not an ImageSource leaves Source null.
                        image.Source = Application.Current.FindResource(row.Icon) as ImageSource;
                    }
                }
                else
                {
                    image.Width = 0;
                }

                innerLayout.Children.Add(image);

                var text = new TextBlock()
                {
                    Style = tdxStyle
                };
                text.SetBinding(TextBlock.TextProperty, Translate.Binding(row.Header));
                text.MinWidth = 100;

                innerLayout.Children.Add(text);

                rowBorder.Style = tdStyle;
                rowBorder.Child = innerLayout;
            }

            // A tooltip is attached only when TooltipHeader is set. The transparent background
            // makes the whole border hit-testable, which a null background would not be, and the
            // 30000 ms duration keeps the help open for 30 seconds.
            if (row.TooltipHeader != null)
            {
                rowBorder.Background = Brushes.Transparent;
                rowBorder.ToolTip = new HelpToolTip(row.TooltipHeader, row.TooltipText);
                ToolTipService.SetShowDuration(rowBorder, 30000);
            }

            return rowBorder;
        }
    }
}
