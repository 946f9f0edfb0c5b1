/*
 * Turns sample lists and markers into colored or textured triangles and rectangles in the vertex
 * buffers the Direct3D and Skia drawing helpers consume. Each drawing method reads the control's
 * ActualWidth, ActualHeight, ScaleX, ScaleY and Offset, and maps a sample to pixels as x = (Time -
 * Offset) * width / ScaleX and y = Value * height / ScaleY, with y growing upward from the bottom.
 * Every drawing method but DrawMarkers only ever sets the shared ref flag drawnToEnd to false,
 * when it stops before the last sample. GetColor picks a segment's color from its sample flags for
 * DrawLine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ObnoTec.Models;
using SlimDX;

namespace ObnoTec.Controls.Graphs
{
    internal static class GLDXHelper
    {
        /// <summary>
        /// Draws a full line with the given points and color. Points are assumes to be ordered by time ascending.
        /// </summary>
        public static void DrawLine(
            GraphBaseControl graph,
            IVertexBuffer<ColoredVertex> buffer,
            IList<Sample> points,
            int workColor,
            int restColor,
            int regaColor,
            float thickness,
            bool filled,
            bool addWorkRest,
            bool dots,
            ref bool drawnToEnd,
            List<GraphPoint> graphPoints)
        {
            if(points == null || points.Count == 0)
            {
                return;
            }
            
            // Outer corners of the previous segment's end and its slope measure, kept so the next
            // thin segment can fill the wedge at the joint.
            var half = thickness * 0.5f;
            var nextP0 = new Vector2();
            var nextP1 = new Vector2();
            var nextAngle = 0f;
            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var sy = (float)(h / graph.ScaleY);
            var offset = (float)graph.Offset;

            // Only samples between these two indices are turned into segments; segment i joins
            // points[i-1] and points[i].
            var start = SampleHelper.FindFirst(sx, offset, thickness, points);
            var last = SampleHelper.FindLast(w, sx, offset, thickness, points);

            // Tells whether the sample just before the first drawn one was recordable, so the
            // first drawn segment can still receive a joint wedge.
            var previousColored = start > 0 && !points[start - 1].Type.HasFlag(SampleType.NonRecording);

            var hasHover = graph.HoverPoint;

            // Never set back to true here, so across several calls drawnToEnd stays false once any
            // series stops short of its last sample.
            if(last != points.Count - 1)
            {
                drawnToEnd = false;
            }

            for(int i = start + 1; i <= last; i++)
            {
                var p0 = points[i - 1];
                var p1 = points[i];

                float t0 = (float)p0.Time;
                float t1 = (float)p1.Time;

                float value0 = (float)p0.Value;
                float value1 = (float)p1.Value;

                SampleType type0 = p0.Type;
                SampleType type1 = p1.Type;
                
                // A non-recording start sample leaves a gap, and clearing the joint state keeps
                // the next segment from joining across that gap.
                if((type0 & SampleType.NonRecording) == SampleType.NonRecording)
                {
                    nextP0 = default;
                    nextP1 = default;
                    nextAngle = 0;
                    previousColored = false;

                    continue;
                }

                var color = GetColor(type0, regaColor, workColor, restColor);

                // Pixel y grows upward from the bottom, so a value of 0 lies on the bottom edge.
                var p2 = new Vector2(sx * (t0 - offset), sy * value0);
                var p3 = new Vector2(sx * (t1 - offset), sy * value1);

                if(filled)
                {
                    // The area under the segment is filled down to y = 0 with two triangles in the
                    // line color.
                    var v0 = new Vector2(p2.X, p2.Y);
                    var v1 = new Vector2(p3.X, p3.Y);

                    var v2 = new Vector2(p2.X, 0);
                    var v3 = new Vector2(p3.X, 0);

                    // Replaces the alpha byte with 100 and keeps RGB, e.g. 0xFF112233 becomes
                    // 0x64112233.
                    var c = (100 << 24) | (color & 0x00FFFFFF);
                    buffer.AddTriangle(v0, v3, v2, c);
                    buffer.AddTriangle(v1, v3, v0, c);
                }

                var dx = p3.X - p2.X;
                var dy = p3.Y - p2.Y;
                // The perpendicular (-dy, dx), normalized and scaled to half the thickness,
                // offsets both ends to form the band's four corners, which two triangles fill.
                var normalVec = new Vector2(-dy, dx);
                normalVec.Normalize();
                normalVec *= half;

                var worldPoint0 = p2 + normalVec;
                var innerPoint0 = p2 - normalVec;
                var worldPoint1 = p3 + normalVec;
                var innerPoint1 = p3 - normalVec;

                // Horizontal run over vertical rise (dx / dy), used only to compare this segment's
                // direction with the previous one when picking a joint side.
                var normalAvg = dx / dy;

                buffer.AddTriangle(worldPoint0, worldPoint1, innerPoint1, color);
                buffer.AddTriangle(worldPoint0, innerPoint1, innerPoint0, color);

                // Lines thicker than 10 px get round caps instead of joint wedges: a fan of
                // triangles around each segment start, and also around the very last sample.
                if(thickness > 10)
                {
                    var color2 = GetColor(type1, regaColor, workColor, restColor);
                    // The circle gets thickness / 2 sides, clamped to 10..64; thickness 30 gives
                    // 15 sides, thickness 12 gives 10.
                    var sides = (int)MathHelper.Clamp(thickness / 2, 10f, 64f);
                    var angle = 2 * Math.PI / sides;

                    for(int j = 0; j < sides; j++)
                    {
                        var offset1 = new Vector2((float)Math.Sin(j * angle) * half, (float)Math.Cos(j * angle) * half);
                        var offset2 = new Vector2((float)Math.Sin((j + 1) * angle) * half, (float)Math.Cos((j + 1) * angle) * half);
                        buffer.AddTriangle(p2 + offset1, p2 + offset2, p2, color);
                    }

                    if(i == points.Count - 1)
                    {
                        for(int j = 0; j < sides; j++)
                        {
                            var offset1 = new Vector2((float)Math.Sin(j * angle) * half, (float)Math.Cos(j * angle) * half);
                            var offset2 = new Vector2((float)Math.Sin((j + 1) * angle) * half, (float)Math.Cos((j + 1) * angle) * half);
                            buffer.AddTriangle(p3 + offset1, p3 + offset2, p3, color2);
                        }
                    }
                }
                else if(previousColored && i > start + 1)
                {
                    // If the sign of dx / dy flips between segments, the sign decides the side;
                    // otherwise the larger value does. For example, previous 2 and current -1
                    // counts as turning more left and uses the outer corners.
                    var anglechangemoreleft = nextAngle > 0 && normalAvg < 0;
                    var anglechangemoreright = nextAngle < 0 && normalAvg > 0;
                    var anglechange = !(anglechangemoreleft || anglechangemoreright);

                    if((nextAngle < normalAvg && anglechange) || anglechangemoreleft)
                    {
                        buffer.AddTriangle(nextP0, worldPoint0, p2, color);
                    }
                    else
                    {
                        buffer.AddTriangle(innerPoint0, nextP1, p2, color);
                    }
                }

                // Each segment records a dot at its start sample, and its GraphPoint stores Y from
                // the top as h - y.
                if(dots)
                {
                    var _graphPoint = new GraphPoint
                    {
                        X = p2.X,
                        Y = h - p2.Y,
                        Value = value0,
                        NonOffsetX = t0 * sx,
                    };
                    graphPoints.Add(_graphPoint);

                    var hoverPoint = false;

                    if(hasHover != null)
                    {
                        var _hoverPoint = hasHover.Value;

                        // Exact float equality, so a hover point matches only when it carries the
                        // same computed X, Y and Value as this point.
                        if(_graphPoint.X == _hoverPoint.X && _graphPoint.Y == _hoverPoint.Y && _graphPoint.Value == _hoverPoint.Value)
                        {
                            hoverPoint = true;
                        }
                    }

                    buffer.AddPoint(p2, color, hoverPoint ? 10 : 6);
                }

                // The end corners and slope carry into the next segment's joint wedge.
                nextP0 = worldPoint1;
                nextP1 = innerPoint1;
                nextAngle = normalAvg;
                previousColored = true;
            }
        }

        /// <summary>
        /// Draws each recordable segment as a band with a fixed vertical thickness, so it gets no
        /// perpendicular offset or joints. The band's height at every x is the thickness, whatever
        /// the slope.
        /// </summary>
        public static void DrawRange(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points, int lineColor, float thickness, ref bool drawnToEnd)
        {
            if(points == null || points.Count == 0) return;
            var half = thickness * 0.5f;
            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var sy = (float)(h / graph.ScaleY);
            var offset = (float)graph.Offset;

            var start = SampleHelper.FindFirst(sx, offset, thickness, points);
            var last = SampleHelper.FindLast(w, sx, offset, thickness, points);
            if(last != points.Count - 1)
            {
                drawnToEnd = false;
            }

            for(int i = start + 1; i <= last; i++)
            {
                var p0 = points[i - 1];
                var p1 = points[i];
                float t0 = (float)p0.Time;
                float t1 = (float)p1.Time;

                float value0 = (float)p0.Value;
                float value1 = (float)p1.Value;

                if(p0.Type.HasFlag(SampleType.NonRecording))
                    continue;

                var color = lineColor;

                if(((int)p0.Type & (int)SampleType.NonRecording) != (int)SampleType.NonRecording)
                {
                    var p2 = new Vector2(sx * (t0 - offset), sy * value0);
                    var p3 = new Vector2(sx * (t1 - offset), sy * value1);

                    // A purely vertical offset of half the thickness, so a steep segment still
                    // spans exactly `thickness` pixels top to bottom.
                    var world0 = new Vector2(0, half);
                    var worldPoint0 = p2 + world0;
                    var worldPoint1 = p2 - world0;
                    var innerPoint0 = p3 + world0;
                    var innerPoint1 = p3 - world0;

                    buffer.AddTriangle(worldPoint0, innerPoint0, innerPoint1, color);
                    buffer.AddTriangle(worldPoint0, innerPoint1, worldPoint1, color);
                }
            }
        }

        /// <summary>
        /// Draws one black vertical bar per sample time, from just below the bottom edge up to
        /// height - y. Points must be in ascending time, because the first one past the right edge
        /// ends the loop.
        /// </summary>
        public static void DrawWorkRestLines(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points, float y, ref bool drawnToEnd)
        {
            if(points == null || points.Count == 0)
            {
                return;
            }
            
            var w = graph.ActualWidth;
            // Bar width is half a pixel per time unit, capped at 2. With width 800 and ScaleX 100,
            // that gives 0.5 * 8 = 4, so the width is 2.
            var width = (float)Math.Min(2, 0.5 * graph.ActualWidth / graph.ScaleX);
            var hw = width * 0.5f;
            // Mapping over width + bar width lets a bar straddling the right edge still be drawn.
            var wc = (float)w + width;
            var hc = (float)graph.ActualHeight;
            var color = Colors.Black.ToArgb();
            var sx = (float)(wc / graph.ScaleX);
            var offset = (float)graph.Offset;

            foreach(var point in points)
            {
                var x = ((float)point.Time - offset) * sx;
                if(x > wc)
                {
                    drawnToEnd = false;
                    return;
                }
                // Bars entirely left of the visible area are skipped without drawing.
                if(x > -width)
                {
                    buffer.AddRectangle(x - hw, -1, width, hc - y + 1, color);
                }
            }
        }

        /// <summary>
        /// Draws the samples as a step line: each value holds horizontally until the next sample's
        /// time and then jumps vertically, and every step becomes two thick rectangles.
        /// </summary>
        public static void DrawThreshold(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<Sample> points, int color, float thickness, ref bool drawnToEnd)
        {
            if(points == null || points.Count == 0)
            {
                return;
            }
            
            var w = (float)graph.ActualWidth + thickness;
            var h = (float)graph.ActualHeight;
            var half = thickness * 0.5f;
            
            var sx = (float)(w / graph.ScaleX);
            var sy = (float)(h / graph.ScaleY);
            var offset = (float)graph.Offset;
            
            // Starts at the first sample right of the left edge, so the segment from the sample
            // before it covers the edge. If none is found, i equals Count and only the extension
            // of the last value is drawn.
            int i = 1;
            for(; i < points.Count; i++)
            {
                if(sx * ((float)points[i].Time - offset) > 0)
                {
                    break;
                }
            }

            for(; i <= points.Count; i++)
            {
                var p0 = points[i - 1];
                // Past the last sample, a synthetic point 100 time units beyond the right edge
                // carries the last value across the whole visible width.
                var p1 = i < points.Count ? points[i] : new Sample(w / sx + offset + 100, p0.Value, SampleType.Unknown);

                var diff1 = new Vector2(sx * ((float)p0.Time - offset), sy * (float)p0.Value);
                var diff2 = new Vector2(sx * ((float)p1.Time - offset), sy * (float)p1.Value);
                // The corner of the step, at the next sample's x and the current sample's height.
                var diff3 = new Vector2(diff2.X, diff1.Y);

                if(diff1.X > w)
                {
                    drawnToEnd = false;
                    break;
                }

                // Flips the half-thickness offset when the step goes down, so the horizontal and
                // vertical pieces overlap at the corner in either direction.
                var mult = diff1.Y > diff2.Y ? -1 : 1;
                var adjust = half * mult;
                
                var vec1 = new Vector2(diff1.X - half, diff1.Y + adjust);
                var vec2 = new Vector2(diff1.X - half, diff1.Y - adjust);
                var vec3 = new Vector2(diff2.X - half, diff2.Y + adjust);
                var vec4 = new Vector2(diff2.X + half, diff2.Y + adjust);
                var vec5 = new Vector2(diff3.X - half, diff3.Y + adjust);
                var vec6 = new Vector2(diff3.X + half, diff3.Y - adjust);
                
                // The first rectangle is the horizontal run to the corner and the second is the
                // vertical jump at the next sample's x.
                buffer.AddRectangle(vec1, vec5, vec6, vec2, color);
                buffer.AddRectangle(vec3, vec5, vec6, vec4, color);
            }
        }

        /// <summary>
        /// Draws one of `count` stacked stimulus lanes as textured bars with outlines. Lane
        /// `number` sits above the top-padding-free height, and a value equal to
        /// Constants.GraphsMaxStim fills the lane's height.
        /// </summary>
        public static void DrawStim(GraphBaseControl graph, IVertexBuffer<ColoredVertex> bgBuffer, IVertexBuffer<TexturedVertex> buffer, IVertexBuffer<ColoredVertex> outlineBuffer, IList<Sample> points, int number, int count, double maxX, int index, int color, double currentOffset, ref bool drawnToEnd)
        {
            if(points == null || points.Count == 0) return;

            var w = (float)graph.ActualWidth;
            var h = (float)graph.ActualHeight;

            var sx = (float)(w / graph.ScaleX);
            // Uses the caller's currentOffset instead of graph.Offset for the horizontal position.
            var offset = (float)currentOffset;

            var z = (float)Constants.GraphsTopPadding;
            // For example, height 400, padding 20 and count 2 give 190 px lanes, and lane 1 starts
            // at y = 190.
            var sectionHeight = (h - z) / count;
            var maxStim = (float)Constants.GraphsMaxStim;
            var ssy = sectionHeight / maxStim;

            var offsetY = (number * sectionHeight);

            // Multiplying by 1 / sx undoes the x scale, so the u coordinates equal the sample
            // times and the v coordinate is the bar height divided by sx.
            var chartSize = 1f / sx;
            var lineWidth = 2f;
            var halfLineWidth = lineWidth / 2;

            var lastY = 0f;

            int i = 1;
            // Unlike the other loops, this one compares raw times with the offset and does not
            // compare pixels.
            for(; i < points.Count; i++)
            {
                if(points[i].Time > offset)
                    break;
            }

            for(; i <= points.Count; i++)
            {
                var p0 = points[i - 1];
                // The last bar ends at maxX with value 0, so the closing right line drops down to
                // the lane's base.
                var p1 = i < points.Count ? points[i] : new Sample(maxX, 0, SampleType.Unknown);

                if(!p0.Type.HasFlag(SampleType.NonRecording))
                {
                    var value0 = (float)p0.Value * ssy;
                    var value1 = (float)p1.Value * ssy;

                    var x1 = sx * ((float)p0.Time - offset);
                    var x2 = sx * ((float)p1.Time - offset);

                    var diffX = x2 - x1;

                    if(x1 - halfLineWidth > w)
                    {
                        drawnToEnd = false;
                        break;
                    }

                    var u1 = (float)p0.Time * sx * chartSize;
                    var u2 = (float)p1.Time * sx * chartSize;
                    var v = value0 * chartSize;

                    buffer.AddRectangle(
                        x1,
                        offsetY,
                        diffX,
                        value0,
                        u1,
                        v,
                        u2 - u1,
                        -v);

                    // Only the lane with index 0 adds the full-height background column for each
                    // bar, so overlapping lanes add it once.
                    if(index == 0)
                    {
                        bgBuffer.AddRectangle(
                        x1,
                        -1,
                        diffX,
                        h + 2,
                        1147900013);
                    }

                    // A left edge is drawn only when the previous bar's end value was 0, as
                    // happens at the first bar, so adjacent bars share one vertical edge.
                    if(lastY == 0)
                    {
                        //left line
                        outlineBuffer.AddRectangle(x1 - halfLineWidth, offsetY - halfLineWidth, lineWidth, value0 + lineWidth, color);
                    }
                    //bottom line
                    outlineBuffer.AddRectangle(x1 - halfLineWidth, offsetY - halfLineWidth, diffX + lineWidth, lineWidth, color);
                    //top line
                    outlineBuffer.AddRectangle(x1 - halfLineWidth, offsetY + value0 - halfLineWidth, diffX + lineWidth, lineWidth, color);
                    //right line
                    outlineBuffer.AddRectangle(x2 - halfLineWidth, offsetY + Math.Min(value0, value1) - halfLineWidth, lineWidth, Math.Abs(value0 - value1) + lineWidth, color);

                    // The right line spans from value0 to value1, connecting this bar's top with
                    // the next bar's top.
                    lastY = value1;
                }
            }
        }

        /// <summary>
        /// Draws each stored marker as a filled span with 2 px edges and, when MarkerHeaders is on,
        /// a header strip of GraphsMarkerHeight at the top. The pending range from markerStart to
        /// markerEnd is drawn the same way.
        /// </summary>
        public static void DrawMarkers(GraphBaseControl graph, IVertexBuffer<ColoredVertex> buffer, IList<GraphMarker> markers, double markerStart, double markerEnd, GraphMarkerType markerType)
        {
            var w = (float)graph.ActualWidth;
            var hw = (float)graph.ActualHeight;
            var sx = (float)(w / graph.ScaleX);
            var offset = (float)graph.Offset;
            var drawHeader = graph.MarkerHeaders;

            var x2 = 2f;
            var y2 = (float)Constants.GraphsMarkerHeight;
            var yoffset = hw - y2;

            if(graph.ShowMarkers)
            {
                if(markers != null)
                {
                    foreach(var marker in markers)
                    {
                        var x = ((float)marker.StartTime.TotalSeconds - offset) * sx;
                        var x3 = ((float)marker.EndTime.TotalSeconds - offset) * sx;

                        // Regular markers and other marker types get different fixed edge and fill
                        // colors.
                        var c = marker.Type == GraphMarkerType.Marker ? -23296 : -5921371;
                        var rc = marker.Type == GraphMarkerType.Marker ? 1442817280 : 1436919205;

                        if(drawHeader)
                        {
                            buffer.AddRectangle(x, yoffset, x3 - x, y2 + 1, c);
                        }

                        buffer.AddRectangle(x, 0, x3 - x, hw + 1, rc);
                        buffer.AddRectangle(x - x2 / 2, -1, x2, hw + 2, c);
                        buffer.AddRectangle(x3 - x2 / 2, -1, x2, hw + 2, c);
                    }
                }
            }

            // A negative start or end means no range is pending. The pair may come in either
            // order, so min and max put it in order.
            if((markerStart >= 0) && (markerEnd >= 0))
            {
                var xd = Math.Min(markerStart, markerEnd);
                var xe = Math.Max(markerStart, markerEnd);
                // Skips the pending range when a stored marker already has the same start and end
                // within 0.001 seconds, so it is not drawn twice.
                if(!(markers != null && markers.Any(m => Math.Abs(m.StartTime.TotalSeconds - xd) < 0.001 && Math.Abs(m.EndTime.TotalSeconds - xe) < 0.001)))
                {
                    var v = (float)((xd - offset) * sx);
                    var x = (float)((xe - offset) * sx);
                    var c = markerType == GraphMarkerType.Marker ? -23296 : -5921371;
                    var rc = markerType == GraphMarkerType.Marker ? 1442817280 : 1436919205;
                    if(drawHeader)
                    {
                        buffer.AddRectangle(v, yoffset, x - v, y2 + 1, c);
                    }
                    buffer.AddRectangle(v, 0, x - v, hw + 1, rc);
                    buffer.AddRectangle(v - x2 / 2, -1, x2, hw + 2, c);
                    buffer.AddRectangle(x - x2 / 2, -1, x2, hw + 2, c);
                }
            }
        }
        
        /// <summary>
        /// The Rega flags take precedence. Otherwise RestTime, when all its bits are set, selects
        /// the rest color, and anything else is work. For example, flags with both RegaLo and
        /// RestTime return rega.
        /// </summary>
        public static int GetColor(SampleType flags, int rega, int work, int rest)
        {
            if(((int)flags & ((int)SampleType.RegaHi | (int)SampleType.RegaLo)) != 0)
            {
                return rega;
            }
            else if(((int)flags & (int)SampleType.RestTime) != (int)SampleType.RestTime)
            {
                return work;
            }
            else
            {
                return rest;
            }
        }
    }
}
