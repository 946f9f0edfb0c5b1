/*
 * Draws a ruler-like scale whose visible span equals Value, starting at Offset, and lets the user
 * zoom it by dragging. OnRender turns the control's length and Value into pixels per unit. It
 * picks tick steps of 1, 2 or 5 times a power of ten through FindStep, and draws small and large
 * ticks, with cached text labels on the large ones. Every registered or overridden property routes
 * through ValuesChangedCallback, which redraws and, for properties that affect label text, empties
 * the label cache. The mouse handlers capture the pointer and rescale Value proportionally while
 * dragging, clamped to Minimum and Maximum.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ObnoTec.Controls
{
    public class ScaleBar : RangeBase
    {
        /// <summary>
        /// Picks the axis; in a vertical scale values increase upward.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
            nameof(Orientation), typeof(Orientation), typeof(ScaleBar),
            new UIPropertyMetadata(Orientation.Vertical, ValuesChangedCallback)
            );

        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register(
            nameof(Units), typeof(string), typeof(ScaleBar),
            new UIPropertyMetadata(null, ValuesChangedCallback)
            );

        /// <summary>
        /// Value shown at the start edge, bottom for vertical and left for horizontal; all ticks
        /// are placed relative to it.
        /// </summary>
        public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(
            nameof(Offset), typeof(double), typeof(ScaleBar),
            new UIPropertyMetadata(0.0, ValuesChangedCallback)
            );

        public static readonly DependencyProperty AreNumbersVisibleProperty = DependencyProperty.Register(
            nameof(AreNumbersVisible), typeof(bool), typeof(ScaleBar),
            new UIPropertyMetadata(true, ValuesChangedCallback)
            );

        public static readonly DependencyProperty ReverseSideProperty = DependencyProperty.Register(
            nameof(ReverseSide), typeof(bool), typeof(ScaleBar),
            new UIPropertyMetadata(false, ValuesChangedCallback)
            );

        /// <summary>
        /// When true, every tick falls on a whole unit and every tick is drawn large.
        /// </summary>
        public static readonly DependencyProperty OneTicksProperty = DependencyProperty.Register(
            nameof(OneTicks), typeof(bool), typeof(ScaleBar),
            new UIPropertyMetadata(false, ValuesChangedCallback)
            );

        /// <summary>
        /// Label cache keyed by the number shown; each entry holds the formatted text and its
        /// measured size, so labels are not rebuilt on every render.
        /// </summary>
        private Dictionary<double, Tuple<FormattedText, Size>> cache = new Dictionary<double, Tuple<FormattedText, Size>>();
        /// <summary>
        /// Brush the cached labels were built with; GetText empties the cache when a different
        /// brush instance arrives.
        /// </summary>
        private Brush cacheForeground;
        private static readonly int[] steps = { 1, 2, 5 };
        /// <summary>
        /// Last pointer position during a drag; it is updated on each move so changes are applied
        /// incrementally.
        /// </summary>
        private Point start;

        public ScaleBar()
        {
            // Matches the default vertical orientation; ValuesChangedCallback switches the cursor
            // when Orientation changes.
            Cursor = Cursors.SizeNS;
            MouseLeftButtonDown += Scale_MouseLeftButtonDown;
            MouseLeftButtonUp += Scale_MouseLeftButtonUp;
            MouseMove += Scale_MouseMove;
        }
        static ScaleBar()
        {
            // Value is the visible span and defaults to 20 units; attaching the callback makes any
            // change redraw.
            ValueProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(20.0, ValuesChangedCallback));
            FontSizeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(12.0, ValuesChangedCallback));
            // Font properties get the callback so cached labels are discarded when the typeface or
            // size changes.
            FontFamilyProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(ValuesChangedCallback));
            FontWeightProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(ValuesChangedCallback));
            FontStyleProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(ValuesChangedCallback));

            // Dragging clamps Value to this range of 10 to 100.
            MaximumProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(100.0, ValuesChangedCallback));
            MinimumProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(10.0, ValuesChangedCallback));
            // OnRender reuses these as minimum pixel distances, 10 between small ticks and 50
            // between large ticks, not as value increments.
            SmallChangeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(10.0, ValuesChangedCallback));
            LargeChangeProperty.OverrideMetadata(typeof(ScaleBar), new FrameworkPropertyMetadata(50.0, ValuesChangedCallback));
        }
        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }
        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }
        public double Offset
        {
            get { return (double)GetValue(OffsetProperty); }
            set { SetValue(OffsetProperty, value); }
        }
        public bool AreNumbersVisible
        {
            get { return (bool)GetValue(AreNumbersVisibleProperty); }
            set { SetValue(AreNumbersVisibleProperty, value); }
        }
        public bool ReverseSide
        {
            get { return (bool)GetValue(ReverseSideProperty); }
            set { SetValue(ReverseSideProperty, value); }
        }
        public bool OneTicks
        {
            get { return (bool)GetValue(OneTicksProperty); }
            set { SetValue(OneTicksProperty, value); }
        }
        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);
            var foreground = Foreground;
            var width = ActualWidth;
            var height = ActualHeight;

            var maximum = Value;
            var offset = Offset;
            var vertical = Orientation == Orientation.Vertical;
            var side = ReverseSide;
            var size = vertical ? height : width;
            var sizet = vertical ? width : height;

            // Pixels per unit. Example: a control 200 pixels tall with Value 20 gives 10.
            var scale = size / maximum;

            var showNumbers = AreNumbersVisible;

            // With scale 10 and SmallChange 10, the first candidate at least 10 pixels apart is 1.
            // For LargeChange 50, the first candidate that is also a multiple of 1 is 5, so every
            // fifth small tick is large.
            var stepSmall = FindStep(scale, SmallChange);
            var stepLarge = FindStep(scale, LargeChange, stepSmall);

            if (OneTicks)
            {
                stepLarge = stepSmall = 1;
            }

            // First multiple of the small step at or after Offset, so ticks land on round values.
            // Example: Offset 3.2 with step 0.5 gives Ceiling(6.4) = 7, and 7 × 0.5 = 3.5.
            var offsetTick = (int)Math.Ceiling(offset / stepSmall) * stepSmall;

            var penSmall = new Pen(foreground, 1);
            var penLarge = new Pen(foreground, 2);

            // tick counts up from 0 and is shifted by offsetTick; the loop can run past the
            // visible end, so it breaks once y exceeds the length.
            for (double tick = 0; tick <= maximum; tick += stepSmall)
            {
                var curt = tick + offsetTick;

                // Distance in pixels from the start edge. Continuing the example with scale 10,
                // tick 3.5 lies (3.5 − 3.2) × 10 = 3 pixels in.
                double y = (curt - offset) * scale;
                // Large ticks are chosen on the absolute value, so they stay on multiples of the
                // large step however Offset shifts the scale.
                var isLarge = Divides(tick + offsetTick, stepLarge);
                var pen = isLarge ? penLarge : penSmall;

                if (y > size)
                {
                    break;
                }
                if (vertical)
                {
                    // Flips the axis so values grow upward in a vertical scale, since screen y
                    // grows downward.
                    y = size - y;
                }
                if (vertical)
                {
                    // Ticks are 3 pixels long. Vertical ticks sit on the right edge, or the left
                    // when ReverseSide is set; horizontal ticks sit on the top edge, or the bottom
                    // when reversed.
                    var locx = side ? 0 : sizet - 3;
                    context.DrawLine(pen, new Point(locx, y), new Point(locx + 3, y));
                }
                else
                {
                    var locx = side ? sizet - 3 : 0;
                    context.DrawLine(pen, new Point(y, locx), new Point(y, locx + 3));
                }

                if (isLarge && showNumbers)
                {
                    var info = GetText(curt, foreground);
                    var text = info.Item1;
                    var size2 = info.Item2;

                    if (vertical)
                    {
                        // Labels go on the side opposite the ticks and are centered on their tick
                        // along the axis using the measured text size.
                        var locx = side ? 5 : 0;
                        context.DrawText(text, new Point(locx, y - size2.Height / 2));
                    }
                    else
                    {
                        var locy = side ? 0 : sizet - size2.Height;
                        context.DrawText(text, new Point(y - size2.Width / 2, locy));
                    }
                }
            }
            // Filling the whole area with a transparent brush makes all of it hit-testable, so a
            // drag can start anywhere and not only on drawn ticks.
            context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
        }
        /// <summary>
        /// Returns the formatted label and its size for a number, building and caching it on first
        /// use with the current brush.
        /// </summary>
        private Tuple<FormattedText, Size> GetText(double number, Brush brush)
        {
            // Reference comparison: a distinct brush instance clears the cache even if it looks
            // the same, because cached FormattedText holds the old brush.
            if (!ReferenceEquals(cacheForeground, brush))
            {
                cache.Clear();
                cacheForeground = brush;
            }
            if (!cache.TryGetValue(number, out var info))
            {
                var typeface = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
                // Shows up to three decimals and appends Units only to the zero label. With Units
                // "mm", zero reads "0 mm" while 2.5 reads "2.5 " with a trailing space.
                var text = new FormattedText(string.Format("{0:0.###} {1}", number, number == 0 ? Units : null), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, FontSize, brush, 1);
                var size = new Size(text.Width, text.Height);

                info = new Tuple<FormattedText, Size>(text, size);

                cache.Add(number, info);
            }
            return info;
        }

        public event EventHandler UserInteractionStarted;
        public event EventHandler UserInteractionEnded;

        /// <summary>
        /// A drag starts only when the control is enabled; capturing the mouse keeps later moves
        /// and the release routed here even when the pointer leaves the control.
        /// </summary>
        private void Scale_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsEnabled)
            {
                start = e.GetPosition(this);
                CaptureMouse();

                UserInteractionStarted?.Invoke(this, EventArgs.Empty);
            }
        }

        private void Scale_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Raised on each left-button release that reaches this control, whether or not a drag
            // was started.
            ReleaseMouseCapture();

            UserInteractionEnded?.Invoke(this, EventArgs.Empty);
        }

        private void Scale_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsMouseCaptured)
            {
                // Start minus the current position is the movement since the last event. Dragging
                // up or to the right gives a negative factor, which shrinks the span and zooms in.
                var delta = start - e.GetPosition(this);
                var factor = Orientation == Orientation.Horizontal ? delta.X : -delta.Y;
                // Each pixel changes Value by 0.5 percent of itself, so zooming feels the same at
                // any scale. Example: Value 20 dragged 10 pixels up gives factor −10, and 20 +
                // (−10 × 20 × 0.005) = 19.
                Value = Math.Max(Minimum, Math.Min(Maximum, Value + (factor * Value * 0.005)));
                start = e.GetPosition(this);
            }
        }

        /// <summary>
        /// Shared change handler: clears the label cache only when the units or font change, then
        /// always redraws and picks the cursor for the current orientation.
        /// </summary>
        private static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var scale = d as ScaleBar;
            if (e.Property == UnitsProperty || e.Property == FontSizeProperty
                || e.Property == FontFamilyProperty || e.Property == FontWeightProperty || e.Property == FontStyleProperty)
            {
                scale.cache.Clear();
            }

            scale.InvalidateVisual();
            scale.Cursor = scale.Orientation == Orientation.Horizontal ? Cursors.SizeWE : Cursors.SizeNS;
        }

        /// <summary>
        /// Scans candidates of 1, 2 and 5 times 0.001 up to 1000 in increasing order. It returns
        /// the first whose pixel spacing reaches minimum and, when small is non-zero, that is also
        /// a multiple of small; if none qualifies, the last candidate tried is returned.
        /// </summary>
        private static double FindStep(double scale, double minimum, double small = 0)
        {
            double step = 1;

            for (double multi = 0.001; multi <= 1000; multi *= 10)
            {
                foreach (var it in steps)
                {
                    step = multi * it;
                    if (step * scale >= minimum)
                    {
                        if (small == 0 || Divides(step, small))
                        {
                            return step;
                        }
                    }
                }
            }
            return step;
        }
        /// <summary>
        /// True when a is a whole multiple of b within 0.001 of a step on either side, which
        /// absorbs floating-point error from steps built by repeated multiplication by 10.
        /// </summary>
        private static bool Divides(double a, double b)
        {
            var d = Math.Abs(a / b % 1);
            return d < 0.001 || d > 0.999;
        }
    }
}
