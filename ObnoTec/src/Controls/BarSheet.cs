/*
 * Builds a WPF Grid that draws a sheet of bar charts. Each category's rows get bars over a values
 * range (months by default) and a details range (days by default), plus legends giving each bar's
 * scale, icons with tooltips and a column of per-category numbers. A BarSheet is configured
 * through its properties, and then CreateGrid lays everything out, calling AddBar, AddText,
 * AddGridLines, AddValues and AddNumbers to place children by row and column. Column indices shift
 * with AreValuesVisible. The two trailing rows for the number strip and captions are indexed up
 * front but defined only after all category rows, so rows must be added in that order. Data
 * arrives through caller-supplied Bindings, and clicks and paging go back through the caller's
 * event handlers.
 */
using ObnoTec.Converters;
using ObnoTec.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ObnoTec.Controls
{
    /// <summary>
    /// Holds layout options for one sheet. The properties are read while CreateGrid runs, so later
    /// changes apply only to grids built afterwards.
    /// </summary>
    public class BarSheet
    {
        private static readonly EmptyOnZeroConverter emptyOnZeroConverter = new EmptyOnZeroConverter();
        private const double SmallFontSize = 8;

        /// <summary>
        /// Each category adds one grid row per entry in its Rows, a header spanning those rows, and
        /// optionally an icon and a numbers panel.
        /// </summary>
        public List<Category> Categories { get; set; }
        /// <summary>
        /// When false, the values column and its legend column are left out, and every later column
        /// index moves down by two (see so in CreateGrid).
        /// </summary>
        public bool AreValuesVisible { get; set; }
        /// <summary>
        /// Controls the rightmost column of per-category numbers, and also how far the thick
        /// category borders reach.
        /// </summary>
        public bool AreNumbersVisible { get; set; }

        public bool SmallFonts { get; set; }
        public bool NoGrayBackgrounds { get; set; }
        /// <summary>
        /// Caps the details column at 15 pixels per detail column; for example, 31 columns gives a
        /// MaxWidth of 465.
        /// </summary>
        public bool MakeSureColumnsAreThin { get; set; }

        /// <summary>
        /// Caption keys passed to Translate.Binding for the text under the values and details
        /// number strips.
        /// </summary>
        public string ValuesCaption { get; set; }
        public string DetailsCaption { get; set; }
        /// <summary>
        /// Number of columns in the values area, also used as that column's star weight.
        /// </summary>
        public int ValuesCount { get; set; }
        /// <summary>
        /// DetailsCount is how many detail columns are shown at once, and DetailsTotal is how many
        /// can be paged through. Paging buttons appear only when DetailsCount is the smaller of the
        /// two.
        /// </summary>
        public int DetailsCount { get; set; }
        public int DetailsTotal { get; set; }

        /// <summary>
        /// ToList copies the categories, so later changes to the source sequence don't reach the
        /// sheet. The defaults are 12 values and 31 details, with DetailsTotal equal to
        /// DetailsCount, so no paging buttons appear until a caller lowers DetailsCount.
        /// </summary>
        public BarSheet(IEnumerable<Category> categories)
        {
            Categories = categories.ToList();
            AreValuesVisible = true;
            AreNumbersVisible = true;
            ValuesCaption = "Month";
            DetailsCaption = "Day";
            ValuesCount = 12;
            DetailsTotal = DetailsCount = 31;
        }

        /// <summary>
        /// Returns a new Grid on every call. detailsStart, when given, is the index of the first
        /// detail shown; it offsets the number labels and the selected column, and it drives the
        /// paging buttons. showBarValues adds per-column value text and doubles the details weight.
        /// Handlers are attached directly to the created elements.
        /// </summary>
        public Grid CreateGrid(Binding detailsStart = null, Binding selectedValue = null, Binding selectedDetail = null, MouseButtonEventHandler valuesClickHandler = null, MouseButtonEventHandler detailsClickHandler = null, MouseButtonEventHandler detailsDoubleClickHandler = null, RoutedEventHandler nextClickHandler = null, RoutedEventHandler prevClickHandler = null, bool showBarValues = false, bool showButtons = true)
        {
            // FindResource throws if the application lacks barSheetStyle. The sub-styles below
            // come from its Resources, and each is null if its key is absent.
            var style = Application.Current.FindResource("barSheetStyle") as Style;

            var grayBackground = style.Resources["grayBackground"] as Brush;
            var numberStripStyle = style.Resources["numberStrip"] as Style;
            var categoryHeaderStyle = style.Resources["categoryHeader"] as Style;
            var thinBorderStyle = style.Resources["thinBorder"] as Style;
            var thickBorderStyle = style.Resources["thickBorder"] as Style;
            var rightIconBackgroundStyle = style.Resources["rightIconBg"] as Style;
            var rightIconStyle = style.Resources["rightIcon"] as Style;
            var rightNumberStyle = style.Resources["rightNumber"] as Style;
            var iconBoxStyle = style.Resources["iconBox"] as Style;

            var grid = new Grid() { Style = style };
            // so is the index of the icon column: 3 with the values area (0 header, 1 values, 2
            // values legend) and 1 without it. The details legend is at so+1, the details bars at
            // so+2 and the numbers at so+3.
            int so = AreValuesVisible ? 3 : 1;

            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            if (AreValuesVisible)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(ValuesCount, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto, MinWidth = 52 });
            }
            // Icon column.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto, MinWidth = 52 });
            // Details column. Its star weight doubles when showBarValues is set, leaving room for
            // the value text drawn in each cell.
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(DetailsCount * (showBarValues ? 2 : 1), GridUnitType.Star), MaxWidth = (MakeSureColumnsAreThin ? (DetailsCount * 15) : double.PositiveInfinity) });
            if (AreNumbersVisible)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(6, GridUnitType.Star) });
            }
            
            // One row per bar row of every category, plus two trailing rows: sheetRowMax-2 holds
            // the number strip and sheetRowMax-1 the captions and paging buttons. For example,
            // categories of 3 and 2 rows give 7, with the strip in row 5 and the captions in row
            // 6.
            int sheetRowMax = Categories.Sum(c => c.Rows.Count()) + 2;

            //Add background strips
            if (!NoGrayBackgrounds)
            {
                // Column 2 is the values legend when values are shown, or the details legend when
                // they are not.
                grid.AddChild(0, 2, new Border() { Background = grayBackground }, 2 + sheetRowMax);
                if (AreValuesVisible || AreNumbersVisible)
                {
                    // Column 4 is the details legend when values are shown, or the numbers column
                    // when they are not; that is why either flag adds this strip.
                    grid.AddChild(0, 4, new Border() { Background = grayBackground }, 2 + sheetRowMax);
                }
            }

            //Add values
            if (AreValuesVisible)
            {
                if (!NoGrayBackgrounds && AreNumbersVisible)
                {
                    // Column 6 is the numbers column only when values are shown.
                    grid.AddChild(0, 6, new Border() { Background = grayBackground }, 2 + sheetRowMax);
                }

                var valuesSelector = new GridColumnSelector() { Columns = ValuesCount };
                if (selectedValue != null)
                {
                    valuesSelector.SetBinding(GridColumnSelector.SelectedColumnProperty, selectedValue);
                }
                // The selector spans every bar row plus the number strip, leaving the caption row
                // free.
                grid.AddChild(0, 1, valuesSelector, sheetRowMax - 1);

                // Values are labelled 1 to ValuesCount with no offset.
                AddNumbers(grid, sheetRowMax - 2, 1, ValuesCount, null);

                TextBlock valuesTitle = new TextBlock() { Style = numberStripStyle };
                if (SmallFonts)
                {
                    valuesTitle.FontSize = 8;
                }
                valuesTitle.SetBinding(TextBlock.TextProperty, Translate.Binding(ValuesCaption));
                grid.AddChild(sheetRowMax - 1, 1, valuesTitle);
            }

            //Add details
            var detailsSelector = new GridColumnSelector() { Columns = DetailsCount };
            if (selectedDetail != null)
            {
                if (detailsStart != null)
                {
                    // Turns the absolute selected detail into a column within the visible window;
                    // with start 10 and selected 14, the highlighted column is 4.
                    var binding = new LambdaMultiConverter<Func<int, int, int>>(
               (start, selected) => { return selected - start; });
                    var multi = new MultiBinding() { Converter = binding };
                    multi.Bindings.Add(detailsStart);
                    multi.Bindings.Add(selectedDetail);

                    detailsSelector.SetBinding(GridColumnSelector.SelectedColumnProperty, multi);
                }
                else
                {
                    detailsSelector.SetBinding(GridColumnSelector.SelectedColumnProperty, selectedDetail);
                }
            }
            // Same span as the values selector: bar rows plus number strip.
            grid.AddChild(0, so + 2, detailsSelector, sheetRowMax - 1);

            // Detail labels shift by detailsStart when it is given.
            AddNumbers(grid, sheetRowMax - 2, so + 2, DetailsCount, detailsStart);

            TextBlock detailsTitle = new TextBlock() { Style = numberStripStyle };
            if (SmallFonts)
            {
                detailsTitle.FontSize = 8;
            }
            detailsTitle.SetBinding(TextBlock.TextProperty, Translate.Binding(DetailsCaption));
            grid.AddChild(sheetRowMax - 1, so + 2, detailsTitle);

            //Add back and forward buttons
            if (showButtons && DetailsCount < DetailsTotal && detailsStart != null)
            {
                // next stays enabled while another page lies ahead. With DetailsCount 7 and
                // DetailsTotal 31, start 23 gives 30 < 31 (enabled) and start 24 gives 31 < 31
                // (disabled). prev is enabled for any start above 0.
                var nextConverter = new LambdaConverter<Func<int, bool>>(
                        start => start + DetailsCount < DetailsTotal
                    );
                var prevConverter = new LambdaConverter<Func<int, bool>>(
                        start => start > 0
                    );

                var next = new Button()
                {
                    Content = "»",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    FontSize = 20,
                    Width = 50,
                    Padding = new Thickness(5, -5, 5, 0),
                    Margin = new Thickness(2, 1, 2, 2)
                };
                var prev = new Button()
                {
                    Content = "«",
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    FontSize = next.FontSize,
                    Width = next.Width,
                    Padding = next.Padding,
                    Margin = next.Margin
                };
                // Each button needs its own converter, so a new Binding is built for each, reusing
                // only detailsStart's path and source.
                next.SetBinding(UIElement.IsEnabledProperty, new Binding(detailsStart.Path.Path) { Source = detailsStart.Source, Converter = nextConverter });
                prev.SetBinding(UIElement.IsEnabledProperty, new Binding(detailsStart.Path.Path) { Source = detailsStart.Source, Converter = prevConverter });

                if (nextClickHandler != null)
                    next.Click += nextClickHandler;
                if (prevClickHandler != null)
                    prev.Click += prevClickHandler;

                // Both buttons share the caption cell of the details column, held apart by right
                // and left alignment, with the caption text between them.
                grid.AddChild(sheetRowMax - 1, so + 2, next);
                grid.AddChild(sheetRowMax - 1, so + 2, prev);
            }

            foreach (var category in Categories)
            {
                // Rows are defined as bars are processed, so the current count is the index the
                // category's first row will get.
                int categoryRow = grid.RowDefinitions.Count;

                //Add category header
                var categoryHeader = new TextBlock() { Style = categoryHeaderStyle };
                if (SmallFonts)
                {
                    categoryHeader.FontSize = 8;
                }
                categoryHeader.SetBinding(TextBlock.TextProperty, Translate.Binding(category.Header));
                // The header spans all rows of the category in column 0.
                grid.AddChild(categoryRow, 0, categoryHeader, category.Rows.Count());

                // Paths from category.GetPath feed every bar binding below: Values for the values
                // area and Details for the details area.
                string categoryValuesPath = category.GetPath("Values");
                string categoryDetailsPath = category.GetPath("Details");

                // i walks category.Numbers in step with the bars that have an icon, so tooltips
                // are matched to bars in order.
                int i = 0;
                //Add bars
                foreach (var bar in category.Rows)
                {
                    // Index this bar will occupy; its RowDefinition is added only at the end of
                    // the loop body.
                    int row = grid.RowDefinitions.Count;

                    // A Normal row has one bar per cell. Its legend shows the bar's maximum at the
                    // top and a fixed zero at the bottom.
                    if (bar.Type == RowType.Single)
                    {
                        if (AreValuesVisible)
                        {
                            AddBar(grid, row, 1, bar.Color1, bar.GetBinding1(categoryValuesPath));
                            AddText(grid, row, 2, bar.Units, false, bar.GetBinding1(categoryValuesPath), null, VerticalAlignment.Top, HorizontalAlignment.Left);
                            AddText(grid, row, 2, bar.Units, VerticalAlignment.Bottom, HorizontalAlignment.Left);
                        }

                        AddBar(grid, row, so + 2, bar.Color1, bar.GetBinding1(categoryDetailsPath));
                        AddText(grid, row, so + 1, bar.Units, false, bar.GetBinding1(categoryDetailsPath), null, VerticalAlignment.Top, HorizontalAlignment.Right);
                        AddText(grid, row, so + 1, bar.Units, VerticalAlignment.Bottom, HorizontalAlignment.Right);
                    }
                    else if (bar.Type == RowType.Double)
                    {
                        // A Double row stacks two bars in an inner two-row grid, each scaled to
                        // its own maximum, and the second bar's Alignment is set to Top. The
                        // legend shows the first maximum at the top, zero in the middle and the
                        // second maximum at the bottom.
                        if (AreValuesVisible)
                        {
                            var valGrid = new Grid();
                            valGrid.RowDefinitions.Add(new RowDefinition());
                            valGrid.RowDefinitions.Add(new RowDefinition());

                            AddBar(valGrid, 0, 0, bar.Color1, bar.GetBinding1(categoryValuesPath));
                            AddBar(valGrid, 1, 0, bar.Color2, bar.GetBinding2(categoryValuesPath)).Alignment = System.Windows.Media.AlignmentY.Top;
                            grid.AddChild(row, 1, valGrid);

                            AddText(grid, row, 2, bar.Units, false, bar.GetBinding1(categoryValuesPath), null, VerticalAlignment.Top, HorizontalAlignment.Left);
                            AddText(grid, row, 2, bar.Units, VerticalAlignment.Center, HorizontalAlignment.Left);
                            AddText(grid, row, 2, bar.Units, false, bar.GetBinding2(categoryValuesPath), null, VerticalAlignment.Bottom, HorizontalAlignment.Left);
                        }

                        var detGrid = new Grid();
                        detGrid.RowDefinitions.Add(new RowDefinition());
                        detGrid.RowDefinitions.Add(new RowDefinition());

                        AddBar(detGrid, 0, 0, bar.Color1, bar.GetBinding1(categoryDetailsPath));
                        AddBar(detGrid, 1, 0, bar.Color2, bar.GetBinding2(categoryDetailsPath)).Alignment = System.Windows.Media.AlignmentY.Top;
                        grid.AddChild(row, so + 2, detGrid);

                        AddText(grid, row, so + 1, bar.Units, false, bar.GetBinding1(categoryDetailsPath), null, VerticalAlignment.Top, HorizontalAlignment.Right);
                        AddText(grid, row, so + 1, bar.Units, VerticalAlignment.Center, HorizontalAlignment.Right);
                        AddText(grid, row, so + 1, bar.Units, false, bar.GetBinding2(categoryDetailsPath), null, VerticalAlignment.Bottom, HorizontalAlignment.Right);
                    }
                    else
                    {
                        // Any other row type draws both bars in the same cell. Each AddBar call
                        // gets both bindings, so both bars share the larger maximum, while the
                        // first binding decides which values a bar shows. The legend shows the
                        // shared maximum at the top, half of it in the middle and zero at the
                        // bottom; a maximum of 40 gives 40.0, 20.0 and 0.
                        if (AreValuesVisible)
                        {
                            //Add values bars
                            AddBar(grid, row, 1, bar.Color1, bar.GetBinding1(categoryValuesPath), bar.GetBinding2(categoryValuesPath));
                            AddBar(grid, row, 1, bar.Color2, bar.GetBinding2(categoryValuesPath), bar.GetBinding1(categoryValuesPath));

                            //Add values legends
                            AddText(grid, row, 2, bar.Units, false, bar.GetBinding1(categoryValuesPath), bar.GetBinding2(categoryValuesPath), VerticalAlignment.Top, HorizontalAlignment.Left);
                            AddText(grid, row, 2, bar.Units, true, bar.GetBinding1(categoryValuesPath), bar.GetBinding2(categoryValuesPath), VerticalAlignment.Center, HorizontalAlignment.Left);
                            AddText(grid, row, 2, bar.Units, VerticalAlignment.Bottom, HorizontalAlignment.Left);
                        }

                        //Add details bars
                        AddBar(grid, row, so + 2, bar.Color1, bar.GetBinding1(categoryDetailsPath), bar.GetBinding2(categoryDetailsPath));
                        AddBar(grid, row, so + 2, bar.Color2, bar.GetBinding2(categoryDetailsPath), bar.GetBinding1(categoryDetailsPath));

                        //Add details legends
                        AddText(grid, row, so + 1, bar.Units, false, bar.GetBinding1(categoryDetailsPath), bar.GetBinding2(categoryDetailsPath), VerticalAlignment.Top, HorizontalAlignment.Right);
                        AddText(grid, row, so + 1, bar.Units, true, bar.GetBinding1(categoryDetailsPath), bar.GetBinding2(categoryDetailsPath), VerticalAlignment.Center, HorizontalAlignment.Right);
                        AddText(grid, row, so + 1, bar.Units, VerticalAlignment.Bottom, HorizontalAlignment.Right);
                    }

                    // The horizontal count comes from the area's column count and the vertical
                    // count from bar.BarCount.
                    if (AreValuesVisible)
                    {
                        AddGridLines(grid, row, 1, ValuesCount, bar.BarCount);
                    }
                    AddGridLines(grid, row, so + 2, DetailsCount, bar.BarCount);

                    if (showBarValues)
                    {
                        AddValues(grid, row, so + 2, DetailsCount, bar, categoryDetailsPath);
                    }

                    if (bar.Icon != null)
                    {
                        var icon = new Image()
                        {
                            Style = iconBoxStyle,
                            Source = Application.Current.FindResource(bar.Icon) as System.Windows.Media.ImageSource
                        };
                        // A Normal bar uses one entry of category.Numbers for its tooltip, and any
                        // other type uses two, joined into one path. ElementAt throws if Numbers
                        // has fewer entries than the iconned bars need.
                        if (bar.Type == RowType.Single)
                        {
                            var number = category.Numbers.ElementAt(i);
                            if (!string.IsNullOrEmpty(number.Path))
                            {
                                icon.SetBinding(FrameworkElement.ToolTipProperty, TranslateExtension.CreateBinding(number.Path));
                            }
                            i++;
                        }
                        else
                        {
                            var n1 = category.Numbers.ElementAt(i);
                            var n2 = category.Numbers.ElementAt(i + 1);
                            if (!string.IsNullOrEmpty(n1.Path) && !string.IsNullOrEmpty(n2.Path))
                            {
                                var path = string.Format("[{0}] / [{1}]", n1.Path, n2.Path);
                                icon.SetBinding(FrameworkElement.ToolTipProperty, TranslateExtension.CreateBinding(path));
                            }
                            i += 2;
                        }

                        // A bar icon covers only its own row in the icon column; a category icon,
                        // if any, spans that column over all the category's rows.
                        grid.AddChild(row, so, icon);
                    }
                    // Height is a star weight from bar.Height, so the category's rows split the
                    // sheet height in that ratio.
                    grid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(bar.Height, GridUnitType.Star) });
                }

                //Category icon
                if (category.Icon != null)
                {
                    var icon = new Image()
                    {
                        Style = iconBoxStyle,
                        Source = Application.Current.FindResource(category.Icon) as System.Windows.Media.ImageSource
                    };
                    if (!string.IsNullOrEmpty(category.Tooltip))
                    {
                        icon.SetBinding(FrameworkElement.ToolTipProperty, TranslateExtension.CreateBinding(category.Tooltip));
                    }
                    grid.AddChild(categoryRow, so, icon, category.Rows.Count());
                }

                //Add bar area separator lines
                for (int n = 1; n < category.Rows.Count(); n++)
                {
                    // Every row except the last gets a thin separator; the last row gets the thick
                    // border below instead. For example, 3 rows give separators in the first two.
                    int separatorRow = categoryRow + n - 1;
                    if (category.Icon == null)
                    {
                        // Without a category icon, the line runs from the values area through the
                        // details area (columns 1 to so+2); otherwise it skips the icon column.
                        grid.AddChild(separatorRow, 1, new Border() { Style = thinBorderStyle }, columnSpan: so + 2);
                    }
                    else
                    {
                        if (AreValuesVisible)
                        {
                            grid.AddChild(separatorRow, 1, new Border() { Style = thinBorderStyle });
                        }
                        grid.AddChild(separatorRow, so + 2, new Border() { Style = thinBorderStyle });
                    }
                }

                //Add thick bar area borders
                bool isLast = category == Categories.Last();
                // The span is 7 for a non-last category with numbers visible and 6 in every other
                // case, including the last category with or without numbers. isLast uses ==
                // against Categories.Last(), so any entry equal to the last one is also treated as
                // last.
                int cols = (isLast ? 5 : 6) + ((AreNumbersVisible || isLast) ? 1 : 0);
                grid.AddChild(categoryRow + category.Rows.Count() - 1, 0, new Border() { Style = thickBorderStyle }, columnSpan: cols);

                //Add right icons
                if (AreNumbersVisible && category.Numbers != null && category.Numbers.Count() > 0)
                {
                    // Numbers panel: one row per number, with the icon over a background rectangle
                    // in the narrow column and the text in a column twice as wide.
                    var icons = new Grid();
                    icons.ColumnDefinitions.Add(new ColumnDefinition());
                    icons.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(2, GridUnitType.Star) });
                    foreach (var number in category.Numbers)
                    {
                        int iconRow = icons.RowDefinitions.Count;

                        var iconBackground = new Rectangle()
                        {
                            Style = rightIconBackgroundStyle
                        };
                        var icon = new Image()
                        {
                            Style = rightIconStyle,
                            Source = Application.Current.FindResource(number.Icon) as System.Windows.Media.ImageSource
                        };
                        var tb = new TextBlock()
                        {
                            Style = rightNumberStyle,
                            Foreground = Application.Current.FindResource(number.Color) as Brush
                        };

                        if (!string.IsNullOrEmpty(number.Path))
                        {
                            icon.SetBinding(FrameworkElement.ToolTipProperty, TranslateExtension.CreateBinding(number.Path));
                            tb.SetBinding(FrameworkElement.ToolTipProperty, TranslateExtension.CreateBinding(number.Path));
                        }

                        // The text follows the category's Selected data, while the bars use Values
                        // and Details.
                        tb.SetBinding(TextBlock.TextProperty, number.GetBinding(category.GetPath("Selected")));

                        icons.AddChild(iconRow, 0, iconBackground);
                        icons.AddChild(iconRow, 0, icon);
                        icons.AddChild(iconRow, 1, tb);

                        icons.RowDefinitions.Add(new RowDefinition());
                    }
                    // Placed in the numbers column, spanning all of the category's rows.
                    grid.AddChild(categoryRow, so + 3, icons, category.Rows.Count());
                }
            }

            //Add items that are not relevant to styles

            //Outer border
            grid.AddChild(0, 0, new Border() { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 2, 0) }, sheetRowMax);
            // Outer frame: a 2-pixel right edge on the header column, a 1-pixel box over the
            // header and values columns (only the header when values are hidden), and a 1-pixel
            // box over the details column, all spanning every row.
            grid.AddChild(0, 0, new Border() { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) }, sheetRowMax, AreValuesVisible ? 2 : 1);
            grid.AddChild(0, so + 2, new Border() { BorderBrush = Brushes.Black, BorderThickness = new Thickness(1) }, sheetRowMax);

            //Inner border
            if (AreValuesVisible)
            {
                // Thick border on the number strip row, under the values and details bars.
                grid.AddChild(sheetRowMax - 2, 1, new Border() { Style = thickBorderStyle });
            }
            grid.AddChild(sheetRowMax - 2, so + 2, new Border() { Style = thickBorderStyle });

            //Extra rows at the end
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
            // With the row above, these are rows sheetRowMax-2 and sheetRowMax-1 used earlier.
            // They must come after all category rows, or every index computed above would be off.
            grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            //Invisible click event rectangles

            if (AreValuesVisible && valuesClickHandler != null)
            {
                // A Transparent fill, unlike a null one, keeps the rectangle hit-testable. Added
                // last, it sits above the bars and takes clicks across the bar rows and the number
                // strip.
                var r2 = new Rectangle() { Fill = Brushes.Transparent };
                r2.MouseDown += valuesClickHandler;
                grid.AddChild(0, 1, r2, sheetRowMax - 1);
            }

            if (detailsClickHandler != null)
            {
                var r = new Rectangle() { Fill = Brushes.Transparent };
                // Wrapped in a ContentControl because MouseDoubleClick is defined on Control, not
                // on Rectangle.
                var wrap = new ContentControl();
                wrap.MouseDown += detailsClickHandler;
                wrap.Content = r;
                if (detailsDoubleClickHandler != null)
                {
                    wrap.MouseDoubleClick += detailsDoubleClickHandler;
                }
                grid.AddChild(0, so + 2, wrap, sheetRowMax - 1);
            }

            return grid;
        }

        /// <summary>
        /// Fixed zero legend: "0" followed by the units text.
        /// </summary>
        private void AddText(Grid grid, int row, int column, string units, VerticalAlignment vertical, HorizontalAlignment horizontal)
        {
            var tb = new TextBlock()
            {
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Text = string.Format("0 {0}", units)
            };
            if (SmallFonts)
            {
                tb.FontSize = 8;
            }
            grid.AddChild(row, column, tb);
        }

        /// <summary>
        /// Bound legend: LegendConverter receives prop1 and, if given, prop2, and shows their
        /// maximum; ismid halves it for a middle label.
        /// </summary>
        private void AddText(Grid grid, int row, int column, string units, bool ismid, Binding prop1, Binding prop2, VerticalAlignment vertical, HorizontalAlignment horizontal)
        {
            var tb = new TextBlock()
            {
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical
            };
            if (SmallFonts)
            {
                tb.FontSize = 8;
            }
            var multi = new MultiBinding
            {
                Converter = new LegendConverter(ismid, units)
            };
            multi.Bindings.Add(prop1);
            if (prop2 != null)
                multi.Bindings.Add(prop2);

            tb.SetBinding(TextBlock.TextProperty, multi);
            grid.AddChild(row, column, tb);
        }

        /// <summary>
        /// Formats the maximum found by MaxConverter with one decimal, followed by the unit. A
        /// non-double result gives null, which leaves the text empty.
        /// </summary>
        private class LegendConverter : MaxConverter
        {
            private bool mid;
            private string unit;

            public LegendConverter(bool mid, string unit)
            {
                this.mid = mid;
                this.unit = unit;
            }

            public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                object x = base.Convert(values, targetType, parameter, culture);
                if (!(x is double)) return null;

                double d = (double)x;

                // For example, a maximum of 37 becomes 18.5 when mid is set.
                if (mid) d *= 0.5;

                return string.Format("{0:0.0} {1}", d, unit);
            }
        }

        /// <summary>
        /// brush is a resource key. Maximum is bound to the largest of all the bindings, but Values
        /// only to the first, which lets overlaid bars share a scale. Returns the bar so callers
        /// can set its Alignment. properties must hold at least one binding, because First throws
        /// on an empty array.
        /// </summary>
        private BarGraph AddBar(Grid grid, int row, int column, string brush, params Binding[] properties)
        {
            var bar = new BarGraph() { Brush = Application.Current.FindResource(brush) as Brush };

            var maxBinding = new MultiBinding() { Converter = new MaxConverter() };
            foreach (Binding binding in properties)
            {
                maxBinding.Bindings.Add(binding);
            }

            bar.SetBinding(BarGraph.MaximumProperty, maxBinding);
            bar.SetBinding(BarGraph.ValuesProperty, properties.First());

            grid.AddChild(row, column, bar);

            return bar;
        }

        private void AddGridLines(Grid grid, int row, int column, int h, int v)
        {
            // h and v are passed through unchanged as GridLines' HorizontalCount and
            // VerticalCount.
            var gl = new GridLines() { HorizontalCount = h, VerticalCount = v };
            grid.AddChild(row, column, gl);
        }

        /// <summary>
        /// Overlays the bar cell with an h-column grid of bold values: one row for a Normal row and
        /// two otherwise. Each cell binds through theRow.GetBindingForValues(path, i, j), with i
        /// the bar and j the column.
        /// </summary>
        private void AddValues(Grid grid, int row, int column, int h, Row theRow, string path)
        {
            var inner = new Grid();

            for (int i = 0; i < h; i++)
            {
                inner.ColumnDefinitions.Add(new ColumnDefinition());
            }

            int n = theRow.Type == RowType.Single ? 1 : 2;

            int fontSize = SmallFonts ? 6 : 10;

            for (int i = 0; i < n; i++)
            {
                inner.RowDefinitions.Add(new RowDefinition());
                for (int j = 0; j < h; j++)
                {
                    var tb = new TextBlock
                    {
                        FontSize = fontSize,
                        Foreground = Brushes.Black,
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    };
                    tb.SetBinding(TextBlock.TextProperty, theRow.GetBindingForValues(path, i, j));
                    inner.AddChild(i, j, tb);
                }
            }

            grid.AddChild(row, column, inner);
        }

        /// <summary>
        /// Number strip of count equal columns, labelled 1 to count, or start+1 to start+count when
        /// startBinding is set, with grid lines drawn over it.
        /// </summary>
        private void AddNumbers(Grid grid, int row, int column, int count, Binding startBinding)
        {
            var gridap = new Grid();
            for (int i = 0; i < count; i++)
            {
                gridap.ColumnDefinitions.Add(new ColumnDefinition());
                // k is a fresh copy on each iteration. The converter lambda runs later, and
                // capturing the for-loop variable i would give every column its final value. For
                // example, start 14 labels column 0 as 15.
                int k = i + 1;
                var tb = new TextBlock()
                {
                    Style = grid.Style.Resources["numberStrip"] as Style
                };
                if (startBinding != null)
                {
                    tb.SetBinding(
                        TextBlock.TextProperty,
                        new Binding(startBinding.Path.Path)
                        {
                            Source = startBinding.Source,
                            Converter = new LambdaConverter<Func<int, string>>((start) => (start + k).ToString())
                        });
                }
                else
                {
                    tb.Text = k.ToString();
                }
                if (SmallFonts)
                {
                    tb.FontSize = 8;
                }
                Grid.SetColumn(tb, i);
                gridap.Children.Add(tb);
            }

            grid.AddChild(row, column, gridap);

            var gl = new GridLines() { HorizontalCount = count };
            grid.AddChild(row, column, gl);
        }
    }
}
