/*
 * Draws a live signal graph in WPF: each render pass redraws everything from the base control's
 * properties instead of keeping retained shapes. Sample time maps to x as (Time − Offset) ·
 * ActualWidth / ScaleX, and value maps to y as ActualHeight − Value · ActualHeight / ScaleY, so
 * values grow upward from the bottom edge. OnRender paints layers back to front: templates, the
 * four channels, stimulation bands, thresholds, work/rest lines, then markers. Any collection or
 * property change invalidates the visual, which triggers a full OnRender again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using ObnoTec.Models;
using SlimDX;
using Constants = ObnoTec.Constants;

namespace ObnoTec.Controls {
    public class WpfGraph : GraphBaseControl {
        /// <summary>
        /// Clipping matters because several shapes deliberately start left of zero or run past the
        /// right edge; pixel snapping keeps the thin lines and bars crisp.
        /// </summary>
        public WpfGraph(){
            this.SnapsToDevicePixels = true;
            this.ClipToBounds = true;
        }

        #region - Overrides -

        protected override void OnRender( DrawingContext context ){
            base.OnRender( context );

            // Template thickness is relative to a 500-pixel-high graph: for example,
            // TemplateThickness 3 at ActualHeight 250 gives 1.5.
            double templateThickness = TemplateThickness * ActualHeight / 500;

            // Template2 is drawn first so Template1 ends up on top; both sit under the channel
            // lines drawn next.
            DrawTemplate( context, Template2, TemplateColor2, templateThickness );
            DrawTemplate( context, Template1, TemplateColor1, templateThickness );

            bool isFilled = IsFilled;
            DrawLine( context, Channel1, WorkColor1, RestColor1, RegaColor, 1.5, isFilled, Channel1 != null );
            DrawLine( context, Channel2, WorkColor2, RestColor2, RegaColor, 1.5, isFilled, Channel1 == null );
            DrawLine( context, Channel3, WorkColor3, RestColor3, RegaColor, 1.5, isFilled, false );
            DrawLine( context, Channel4, WorkColor4, RestColor4, RegaColor, 1.5, isFilled, false );

            int numberOfStim = 4;
            // The stim bars are extended to the end of the recorded channel data rather than to
            // the right edge of the view.
            double maxX = GetMaximumX();
            // The header strip is reserved only when markers are shown, there is at least one, and
            // headers are on; work/rest lines then start below it.
            float headerHeight = ShowMarkers && Markers != null && Markers.Count > 0 && MarkerHeaders
                ? (float)Constants.GraphsMarkerHeight
                : 0;
            int stimSkip = StimSkip;

            // Only trailing null stims are dropped: with stims 0 and 1 set and 2 and 3 null, the
            // count becomes 2 and the bands get taller; a null in the middle still keeps its band.
            for (; numberOfStim > 0 && this.GetStim( numberOfStim - 1 ) == null; numberOfStim--){}
            for (int i = 0; i < numberOfStim; i++){
                // StimSkip shifts the color lookup, so with StimSkip 1 the first drawn stim takes
                // the second stim color.
                int channelColor = i + stimSkip;
                DrawStim( context, this.GetStim( i ), i, numberOfStim, maxX, i, GetStimColor( channelColor ) );
            }

            // Threshold 2 is drawn before threshold 1, so threshold 1 wins where they overlap;
            // each uses its channel's work color darkened by half.
            if (IsThreshold2Enabled){
                DrawThreshold( context, Threshold2, ColorExtensions.Darken( WorkColor2, 0.5f ), 2.0 );
            }

            if (IsThreshold1Enabled){
                DrawThreshold( context, Threshold1, ColorExtensions.Darken( WorkColor1, 0.5f ), 2.0 );
            }

            DrawWorkRestLines( context, WorkRestLines, headerHeight );

            // Markers come last, so their translucent backgrounds tint everything beneath them.
            if (ShowMarkers){
                DrawMarkers( context, Markers );
            }
        }

        #endregion

        #region - Base Functions -

        /// <summary>
        /// No incremental update is kept: any change simply schedules another full OnRender.
        /// </summary>
        protected override void OnCollectionChanged(){
            this.InvalidateVisual();
        }

        protected override void OnPropertyChanged( string name ){
            this.InvalidateVisual();
        }

        #endregion

        #region - Draw Functions -

        /// <summary>
        /// Draws one stroked polyline over the sample range chosen by SampleHelper, with round
        /// joins and caps; it draws nothing when fewer than two samples are selected.
        /// </summary>
        private void DrawTemplate( DrawingContext context, IList<Sample> points, Color color, double thickness ){
            if (points == null || points.Count == 0){
                return;
            }

            Pen pen = new Pen( new SolidColorBrush( color ), thickness ){
                LineJoin = PenLineJoin.Round, EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round
            };

            double w = ActualWidth;
            double h = ActualHeight;
            double scaleX = w / ScaleX;
            double scaleY = h / ScaleY;
            double offset = Offset;

            int from = SampleHelper.FindFirst( scaleX, offset, thickness, points );
            int to = SampleHelper.FindLast( w, scaleX, offset, thickness, points );
            if (from >= to){
                return;
            }

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext sgc = geometry.Open()){
                Sample point = points[from];
                // The figure is open and unfilled, so only the stroke is visible.
                sgc.BeginFigure( new Point( (point.Time - offset) * scaleX, h - (point.Value * scaleY) ), false, false );
                for (int i = from + 1; i <= to; i++){
                    point = points[i];
                    sgc.LineTo( new Point( (point.Time - offset) * scaleX, h - (point.Value * scaleY) ), true, true );
                }
            }

            context.DrawGeometry( null, pen, geometry );
        }

        /// <summary>
        /// Splits the visible samples into runs of equal SampleType and draws each run as a
        /// separate geometry: regeneration runs use regaColor, rest runs use restColor, and all
        /// others use workColor. With isFilled, each run also becomes a translucent area down to
        /// the bottom edge.
        /// </summary>
        private void DrawLine( DrawingContext context, IList<Sample> points, Color workColor, Color restColor,
            Color regaColor,
            double thickness, bool isFilled, bool addWorkRest ){
            if (points == null || points.Count == 0){
                return;
            }

            Pen pw = CreateRoundPen( workColor, thickness );
            Pen pr = CreateRoundPen( restColor, thickness );
            Pen pg = CreateRoundPen( regaColor, thickness );

            Brush bw = CreateBrush( workColor );
            Brush br = CreateBrush( restColor );
            Brush bg = CreateBrush( regaColor );

            double w = ActualWidth;
            double h = ActualHeight;
            double scaleX = w / ScaleX;
            double scaleY = h / ScaleY;
            double offset = Offset;

            int from = SampleHelper.FindFirst( scaleX, offset, thickness, points );
            int to = SampleHelper.FindLast( w, scaleX, offset, thickness, points );
            if (from >= to){
                return;
            }

            // The index i is advanced only by the inner loop or by the artifact skip below; a run
            // that ends on a type change leaves i on the new sample so the next run begins there.
            for (int i = from; i <= to;){
                Sample point = points[i];
                var type = point.Type;
                // Artifact samples are never drawn and break the line, leaving a gap.
                if ((type & SampleType.Artifact) == SampleType.Artifact){
                    i++;
                    continue;
                }

                StreamGeometry geometry = new StreamGeometry();
                Pen pen;
                Brush brush;

                using (StreamGeometryContext sgc = geometry.Open()){
                    Point p = new Point( (point.Time - offset) * scaleX, h - point.Value * scaleY );

                    // For filled runs the figure starts on the bottom edge under the first point;
                    // the edge up to the point is not stroked, so only the signal outline gets the
                    // pen.
                    if (isFilled){
                        sgc.BeginFigure( new Point( p.X, h ), true, true );
                        sgc.LineTo( p, false, true );
                    }
                    else{
                        sgc.BeginFigure( p, false, false );
                    }

                    // The first pass draws a zero-length segment to the start point itself. The
                    // sample that changes type is still added before the break, so W,W,R,R becomes
                    // runs 0–2 (work) and 2–3 (rest) that share point 2 and stay joined.
                    for (; i <= to; i++){
                        point = points[i];
                        if (point.Type.HasFlag( SampleType.Artifact )) break;
                        sgc.LineTo( new Point( (point.Time - offset) * scaleX, h - point.Value * scaleY ), true, true );
                        if (points[i].Type != type) break;
                    }

                    // This closes the area down to the bottom edge under the last point, again
                    // without a stroke.
                    if (isFilled){
                        sgc.LineTo( new Point( (point.Time - offset) * scaleX, h ), false, true );
                    }
                }

                // Regeneration takes precedence over Rest; a sample flagged with both is drawn in
                // the regeneration color.
                pen = (type & (SampleType.Regeneration | SampleType.Regeneration2)) != 0
                    ? pg
                    : type.HasFlag( SampleType.Rest )
                        ? pr
                        : pw;

                brush = null;
                if (isFilled){
                    brush = (type & (SampleType.Regeneration | SampleType.Regeneration2)) != 0
                        ? bg
                        : type.HasFlag( SampleType.Rest )
                            ? br
                            : bw;
                }

                context.DrawGeometry( brush, pen, geometry );
            }
        }

        /// <summary>
        /// Draws a step line: each sample's level holds horizontally until the next sample's time,
        /// then jumps vertically to the new level.
        /// </summary>
        private void DrawThreshold( DrawingContext context, IList<Sample> points, Color color, double thickness ){
            if (points == null || points.Count == 0){
                return;
            }

            Pen pen = new Pen( new SolidColorBrush( color ), thickness );

            double w = ActualWidth;
            double h = ActualHeight;
            double scaleX = w / ScaleX;
            double scaleY = h / ScaleY;
            double offset = Offset;

            // Finds the first sample that lies right of the left edge and starts at the one before
            // it, so the level in force at the left edge is drawn from off-screen.
            int i = 1;
            for (; i < points.Count; i++){
                if (((points[i].Time - offset) * scaleX) > 0){
                    break;
                }
            }

            if (i > points.Count){
                return;
            }

            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext sgc = geometry.Open()){
                Sample p1 = points[i - 1];
                sgc.BeginFigure( new Point( (p1.Time - offset) * scaleX, h - (p1.Value * scaleY) ), false, false );

                for (; i <= points.Count; i++){
                    Sample p = points[i - 1];
                    // After the last sample, a synthetic point at the right edge's time (ScaleX +
                    // Offset, for example 20 + 10 = 30) carries the final level across the rest of
                    // the view.
                    Sample p2 = i < points.Count ? points[i] : new Sample( w / scaleX + offset, p.Value );

                    sgc.LineTo( new Point( (p2.Time - offset) * scaleX, h - p.Value * scaleY ), true, true );
                    sgc.LineTo( new Point( (p2.Time - offset) * scaleX, h - p2.Value * scaleY ), true, true );
                }
            }

            context.DrawGeometry( null, pen, geometry );
        }

        /// <summary>
        /// Draws black vertical lines across the full plot height at each sample time; the samples'
        /// values are not used.
        /// </summary>
        private void DrawWorkRestLines( DrawingContext context, IList<Sample> points, double y ){
            if (points == null || points.Count == 0) return;
            const int thickness = 2;
            Pen pen = new Pen( Brushes.Black, thickness );

            double w = ActualWidth;
            double h = ActualHeight;
            double scaleX = w / ScaleX;
            // ReSharper disable once InconsistentNaming
            double scaleY = h / ScaleY;
            double offset = Offset;
            y += (float)Constants.GraphsTopPadding;

            foreach (var point in points){
                double x = (point.Time - offset) * scaleX;
                // A line whose x lies within one thickness left of zero is still drawn, because
                // part of it remains visible.
                if (x > -thickness && x < w){
                    context.DrawLine( pen, new Point( x, y ), new Point( x, h ) );
                }
            }
        }

        /// <summary>
        /// Builds the stimulation fill: a colored square tile with a translucent grey pattern on
        /// top, repeated every texScale pixels. It is wrapped in a control-sized VisualBrush with
        /// absolute units, so tiles are placed in control coordinates rather than relative to each
        /// filled shape.
        /// </summary>
        private VisualBrush CreateStimFillBrush( float width, float height, float texScale, Color color ){
            DrawingGroup group = new DrawingGroup();
            group.Children.Add( new GeometryDrawing {
                Brush = new SolidColorBrush( color ),
                Geometry = new RectangleGeometry( new Rect( 0, 0, 318.21875, 318.21875 ) )
            } );
            group.Children.Add( new GeometryDrawing {
                Brush = new SolidColorBrush( Color.FromArgb( 180, 150, 150, 150 ) ),
                Geometry = Geometry.Parse(
                    "M 286.34375 0 L 318.21875 31.875 L 318.21875 0 L 286.34375 0 z M 0 0.03125 L 0 31.75 L 286.5 318.25 L 318.21875 318.25 L 318.21875 286.53125 L 31.71875 0.03125 L 0 0.03125 z M 127.3125 0.03125 L 318.25 190.96875 L 318.25 127.3125 L 190.96875 0.03125 L 127.3125 0.03125 z M 0 127.3125 L 0 190.9375 L 127.28125 318.25 L 190.9375 318.25 L 0 127.3125 z M 0 286.375 L 0 318.25 L 31.875 318.25 L 0 286.375 z" )
            } );

            ImageBrush imageBrush = new ImageBrush();
            imageBrush.ImageSource = new DrawingImage {
                Drawing = group
            };
            imageBrush.TileMode = TileMode.Tile;
            imageBrush.Viewport = new Rect( 0, 0, texScale, texScale );
            imageBrush.ViewportUnits = BrushMappingMode.Absolute;

            VisualBrush brush = new VisualBrush( new Rectangle {
                Fill = imageBrush,
                Width = width,
                Height = height
            } );
            brush.TileMode = TileMode.Tile;
            brush.Viewport = new Rect( 0, 0, width, height );
            brush.ViewportUnits = BrushMappingMode.Absolute;

            return brush;
        }

        /// <summary>
        /// Splits the height below the top padding into count equal bands, one per stim, with band
        /// 0 at the bottom. Each stim is drawn as a filled step area rising from its band's
        /// baseline.
        /// </summary>
        private void DrawStim( DrawingContext context, IList<Sample> points, int number, int count, double maxX,
            int index, Color color ){
            if (points == null || points.Count == 0){
                return;
            }

            float w = (float)ActualWidth;
            // ReSharper disable once InconsistentNaming
            float h = (float)ActualHeight;
            float scaleX = (float)(w / ScaleX);
            var offset = (float)Offset;
            float topPadding = (float)Constants.GraphsTopPadding;
            // For example, h 430, padding 30 and count 2 give 200-pixel bands; stim 1 then has its
            // baseline at 430 − 200 = 230.
            float sampleHeight = (h - topPadding) / count;
            float maxStim = (float)Constants.GraphsMaxStim;
            // A value equal to GraphsMaxStim reaches the full band height.
            float sh = sampleHeight / maxStim;
            float baseX = h - (number * sampleHeight);
            // The pattern repeats every four time units: if ScaleX 20 spans 800 px, scaleX is 40
            // and a tile is 160 px wide.
            float drawingBorderSize = scaleX * 4;
            var backgroundBrush = new SolidColorBrush( Color.FromArgb( 68, 107, 144, 109 ) );
            var foregroundBrush = CreateStimFillBrush( w, h, drawingBorderSize, color );
            new Pen( new SolidColorBrush( color ), 2 );

            int i = 1;
            for (; i < points.Count; i++){
                if (scaleX * ((float)points[i].Time - offset) > 0){
                    break;
                }
            }

            if (i <= points.Count){
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext sgc = geometry.Open()){
                    double x1;
                    Sample p1 = points[i - 1];
                    double x = (p1.Time - offset) * scaleX;
                    sgc.BeginFigure( new Point( x, baseX ), true, true );

                    for (; i <= points.Count; i++){
                        Sample p = points[i - 1];
                        // The last step is extended to maxX, the end of the channel data, rather
                        // than to the view edge.
                        Sample p2 = i < points.Count ? points[i] : new Sample( maxX, p.Value );

                        x1 = (p.Time - offset) * scaleX;
                        x = (p2.Time - offset) * scaleX;
                        double y1 = baseX - p.Value * sh;

                        // Only the first stim shades its non-artifact steps across the whole
                        // height. The rectangle runs from −1 to h + 2 so no edge line remains, and
                        // Math.Max prevents a negative width.
                        if (index == 0 && ((p.Type & SampleType.Artifact) != SampleType.Artifact)){
                            context.DrawRectangle( backgroundBrush, null,
                                new Rect( x1, -1, Math.Max( 0, x - x1 ), h + 2 ) );
                        }

                        // No segment is stroked; the outline exists only to bound the fill, which
                        // is closed back down to the baseline after the loop.
                        sgc.LineTo( new Point( x1, y1 ), false, false );
                        sgc.LineTo( new Point( x, y1 ), false, false );
                    }

                    sgc.LineTo( new Point( x, baseX ), false, false );
                }

                context.DrawGeometry( foregroundBrush, null, geometry );
            }
        }

        /// <summary>
        /// Each marker draws boundary lines at its start and end, a translucent background between
        /// them, and optionally a solid header strip at the top. Artifact markers use the artifact
        /// colors.
        /// </summary>
        private void DrawMarkers( DrawingContext context, IList<GraphMarker> markers ){
            if (markers == null || markers.Count == 0) return;
            const int thickness = 2;
            double headerHeight = Constants.GraphsMarkerHeight;

            Pen pen = new Pen( CreateBrush( markerFg ), thickness );
            Brush brush = CreateBrush( markerBg );

            Pen apen = new Pen( CreateBrush( artifactFg ), thickness );
            Brush abrush = CreateBrush( artifactBg );

            double w = ActualWidth;
            double h = ActualHeight;
            double scaleX = w / ScaleX;
            // ReSharper disable once InconsistentNaming
            double scaleY = h / ScaleY;
            double offset = Offset;
            bool headers = MarkerHeaders;

            foreach (GraphMarker marker in markers){
                // Marker times are TimeSpans and are converted to seconds so they share the
                // samples' time axis.
                double x1 = (marker.StartTime.TotalSeconds - offset) * scaleX;
                double x2 = (marker.EndTime.TotalSeconds - offset) * scaleX;
                var curPen = marker.Type == GraphMarkerType.Artifact ? apen : pen;
                var curBrush = marker.Type == GraphMarkerType.Artifact ? abrush : brush;

                // Draw boundaries
                context.DrawLine( curPen, new Point( x1, 0 ), new Point( x1, h ) );
                context.DrawLine( curPen, new Point( x2, 0 ), new Point( x2, h ) );

                // And the background
                context.DrawRectangle( curBrush, null, new Rect( x1, 0, x2 - x1, h ) );

                // Header
                if (headers){
                    // The header reuses the boundary pen's brush, so it matches the marker's edge
                    // color.
                    context.DrawRectangle( curPen.Brush, null, new Rect( x1, 0, x2 - x1, headerHeight ) );
                }
            }
        }

        #endregion

        #region - Helpers -

        private Pen CreateRoundPen( Color color, double thickness ){
            return new Pen( new SolidColorBrush( color ), thickness ){
                LineJoin = PenLineJoin.Round, EndLineCap = PenLineCap.Round, StartLineCap = PenLineCap.Round
            };
        }

        /// <summary>
        /// Keeps the RGB channels but forces alpha to 100 of 255 (about 39% opacity), whatever the
        /// input alpha was.
        /// </summary>
        private Brush CreateBrush( Color color ){
            return new SolidColorBrush( Color.FromArgb( 100, color.R, color.G, color.B ) );
        }

        /// <summary>
        /// Unpacks an int laid out as 0xAARRGGBB. For example, 0x80FF0000 yields alpha 128 and red
        /// 255; the byte cast keeps the correct alpha even though the int is negative.
        /// </summary>
        private Brush CreateBrush( int c ){
            return new SolidColorBrush( Color.FromArgb( (byte)(c >> 24), (byte)((c >> 16) & 0xff),
                (byte)((c >> 8) & 0xff), (byte)(c & 0xff) ) );
        }

        #endregion

        #region - Utility Functions -

        /// <summary>
        /// Returns the later of the last sample times of Channel1 and Channel2, or 0 when both are
        /// null or empty; other channels are ignored.
        /// </summary>
        private double GetMaximumX(){
            double x = 0;
            if (Channel1 != null && Channel1.Count > 0){
                x = Channel1.Last().Time;
            }

            if (Channel2 != null && Channel2.Count > 0){
                x = Math.Max( x, Channel2.Last().Time );
            }

            return x;
        }

        #endregion
    }
}
