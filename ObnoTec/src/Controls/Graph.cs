/*
 * Plots time series and per-channel comparison bars on a panel whose left and bottom border lines
 * act as axes. AddGraph and AddComparison each store their data and request a redraw. OnRender
 * then redraws every stored item from scratch, mapping values so that a graph's ScaleX and ScaleY
 * span the full width and height, with y growing upward. Series are drawn as straight lines or
 * steps, with optional value symbols and gray work/rest markers. Comparisons draw onset, work and
 * rest bars for each channel, with deviation whiskers and labels.
 */
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTec.Controls
{
	public class Graph : Border
	{
		/// <summary>
		/// Appended to by AddGraph and never cleared here; every entry is drawn on each render.
		/// </summary>
		public List<GraphData> graphs = new List<GraphData>();
		List<ComparisonData> comparisons = new List<ComparisonData>();

		public Graph()
		{
			BorderBrush = Brushes.Black;
			BorderThickness = new Thickness(1, 0, 0, 1);
			SnapsToDevicePixels = true;
			ClipToBounds = true;
		}

		/// <summary>
		/// A null array is ignored. A non-null one must hold at least one sample, because rendering
		/// starts at index 0. Passing a geometry adds a symbol and a value label at every point.
		/// </summary>
		public void AddGraph(double scaleX, double scaleY, Sample[] samples, Brush brush, double thickness = 0.5, Geometry geometry = null, bool isThreshold = false)
		{
			if (samples != null)
			{
				graphs.Add(new GraphData
				{
					ScaleX = scaleX,
					ScaleY = scaleY,
					Samples = samples,
					Brush = brush,
					Pen = new Pen(brush, thickness),
					Geometry = geometry,
					IsThreshold = isThreshold
				});

				InvalidateVisual();
			}
		}

		/// <summary>
		/// Entries become equal-width columns across the full width; each Y scale is the value that
		/// reaches full height for its bar.
		/// </summary>
		public void AddComparison(double scaleX, double workScaleY, double restScaleY, double onsetScaleY, WorkRestChannel[] entries)
		{
			if (entries != null)
			{
				comparisons.Add(new ComparisonData
				{
					ScaleX = scaleX,
					ScaleWorkY = workScaleY,
					ScaleRestY = restScaleY,
					ScaleOnsetY = onsetScaleY,
					Entries = entries
				});
				InvalidateVisual();
			}
		}

		/// <summary>
		/// Pens are created once and reused by every render.
		/// </summary>
		Pen workRestPen = new Pen(Brushes.Gray, 1);
		Pen workPen = new Pen(Brushes.Black, 1);
		Pen restPen = new Pen(Brushes.Blue, 1);
		Pen onsetPen = new Pen(Brushes.Red, 1);

		protected override void OnRender(DrawingContext context)
		{			
			base.OnRender(context);

			var w = (int)ActualWidth;
			var h = (int)ActualHeight;

			int fz = 8;
			Typeface ft = new Typeface("Arial");
			// Letters drawn above the work/rest markers, created once per render and shared by all
			// graphs.
			FormattedText wtxt = new FormattedText(Translate.String("WorkLetter"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, ft, fz, Brushes.Gray, 1);
			FormattedText rtxt = new FormattedText(Translate.String("RestLetter"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight, ft, fz, Brushes.Gray, 1);

			foreach (var graph in graphs)
			{
				// Pixels per unit; for example, width 600 with ScaleX 60 gives 10 px per time
				// unit, and height 200 with ScaleY 100 gives 2 px per value unit.
				var sx = w / graph.ScaleX;
				var sy = h / graph.ScaleY;

				StreamGeometry geometry = new StreamGeometry();
				// Marker lines go into a separate geometry so they are drawn with the gray pen
				// rather than the series pen.
				StreamGeometry wrgeometry = new StreamGeometry();

				using (StreamGeometryContext gc = geometry.Open())
				using (StreamGeometryContext wrgc = wrgeometry.Open())
				{
					var pp = graph.GetPoint(0, sx, sy, h);

					gc.BeginFigure(pp, false, false);
					// Symbols are drawn straight away, so the series line, drawn after the loop,
					// lies over them.
					DrawSymbol(context, pp, 0, graph);

					for (int i = 1; i < graph.Samples.Length; i++)
					{
						var p = graph.GetPoint(i, sx, sy, h);

						if (graph.IsThreshold)
						{
							// Threshold series are steps: the previous level is held across to the
							// new time, then the line rises or falls vertically.
							gc.LineTo(new Point(p.X, pp.Y), true, false);
						}

						gc.LineTo(p, true, false);

						DrawSymbol(context, p, i, graph);

						// Index 0 never gets a marker, because the loop starts at 1. The line runs
						// from y 20 to the bottom, leaving room for the letter centred at y 10.
						if (graph.Samples[i].Type.HasFlag(SampleType.WorkRest))
						{
							var txt = graph.Samples[i].Type.HasFlag(SampleType.Work) ? wtxt : rtxt;
							var s = txt.Width / 2;

							wrgc.BeginFigure(new Point(p.X, 20), false, false);
							wrgc.LineTo(new Point(p.X, h), true, false);

							context.DrawText(txt, new Point(p.X - s, 10));
						}

						pp = p;
					}

					if (graph.IsThreshold)
					{
						// The last threshold level is carried on to the right edge of the chart.
						gc.LineTo(new Point(w, pp.Y), true, false);
					}
				}

				context.DrawGeometry(null, graph.Pen, geometry);
				context.DrawGeometry(null, workRestPen, wrgeometry);
			}

			if (comparisons.Count > 0)
			{
				// Both captions use the same text, coloured to match the work and rest whiskers.
				var textWork = CreateText(Translate.String("Dev"), Brushes.Black);
				var textRest = CreateText(Translate.String("Dev"), Brushes.Blue);

				foreach (var comparison in comparisons)
				{
					// Column width per channel; for example, width 600 and 3 entries give 200 px
					// columns.
					var sample = (double)w / comparison.Entries.Length;

					var t = (int)(sample / 4);
					// Bar width is a quarter column rounded up to an even number (7 becomes 8, 50
					// stays 50), so t / 2 stays whole when centring.
					t = t + t % 2;

					int m = 4;

					int offset = 12;

					for (int i = 0; i < comparison.Entries.Length; i++)
					{
						var entry = comparison.Entries[i];

						// Column centre, where the work bar is centred; the onset bar lies to its
						// left (centre xl) and the rest bar to its right (centre xr), 2 px apart.
						// For a centre of 100 and t of 50, onset spans 23–73, work 75–125 and rest
						// 127–177.
						var x = (int)Math.Round(i * sample + sample / 2);

						// Heights have a floor of 16 px, so the value label drawn 14 px above the
						// base still fits inside a short bar.
						var on = Math.Max(16, (int)(entry.AverageOnset * h / comparison.ScaleOnsetY));
						var work = Math.Max(16, (int)(entry.WorkAverage * h / comparison.ScaleWorkY));
						var rest = Math.Max(16, (int)(entry.RestAverage * h / comparison.ScaleRestY));
						var work_dev = entry.WorkAverageDeviation * h / comparison.ScaleWorkY;
						var rest_dev = entry.RestAverageDeviation * h / comparison.ScaleRestY;

						// Whisker ends: the deviation, scaled like its bar, is split evenly above
						// (wm) and below (wp) the bar's top.
						var wm = (int)(h - work - work_dev / 2);
						var wp = (int)(h - work + work_dev / 2);
						var rm = (int)(h - rest - rest_dev / 2);
						var rp = (int)(h - rest + rest_dev / 2);

						var xr = x + t + 2;
						var xl = x - t - 2;

						var barRect = new Rect(x - t * 3 / 2 - 2, h - on , t, on);
						var workRect = new Rect(x - t / 2, h - work, t, work);
						var restRect = new Rect(x + t / 2 + 2, h - rest, t, rest);

						// Half-pixel guidelines line up the 1 px pen edges with device pixels so
						// outlines stay sharp; each set is popped after its drawing.
						context.PushGuidelineSet(new GuidelineSet(
							new double[] { barRect.Left + 0.5, barRect.Right + 0.5, workRect.Left + 0.5, workRect.Right + 0.5, restRect.Left + 0.5, restRect.Right + 0.5 },
							new double[] { barRect.Top + 0.5, workRect.Top + 0.5, restRect.Top + 0.5, h + 0.5 }));

						context.DrawRectangle(null, onsetPen, barRect);
						context.DrawRectangle(null, workPen, workRect);
						context.DrawRectangle(null, restPen, restRect);
						context.Pop();

						var ftwd = CreateText(entry.WorkAverageDeviationPercent.ToString("0") + " %", Brushes.Black);
						var ftrd = CreateText(entry.RestAverageDeviationPercent.ToString("0") + " %", Brushes.Blue);
						var ftonset = CreateText(entry.AverageOnset.ToString("0.00"), Brushes.Red);
						var ftwork = CreateText(entry.WorkAverage.ToString("0.0"), Brushes.Black);
						var ftrest = CreateText(entry.RestAverage.ToString("0.0"), Brushes.Blue);

						context.PushGuidelineSet(new GuidelineSet(
							new double[] { x + 0.5, xr + 0.5 },
							new double[] { wm + 0.5, wp + 0.5, rm + 0.5, rp + 0.5 }));

						context.DrawLine(workPen, new Point(x - m, wm), new Point(x + m, wm));
						context.DrawLine(workPen, new Point(x - m, wp), new Point(x + m, wp));
						context.DrawLine(workPen, new Point(x, wm), new Point(x, wp));

						context.DrawLine(restPen, new Point(xr - m, rm), new Point(xr + m, rm));
						context.DrawLine(restPen, new Point(xr - m, rp), new Point(xr + m, rp));
						context.DrawLine(restPen, new Point(xr, rm), new Point(xr, rp));
						context.Pop();

						context.DrawText(ftonset, new Point(xl - ftonset.Width / 2, h - offset - 2));
						// The Dev caption sits just above the whisker top, and the deviation
						// percent one text row (12 px) higher.
						context.DrawText(textWork, new Point(x - textWork.Width / 2, wm - offset - 2));
						context.DrawText(ftwd, new Point(x - ftwd.Width / 2, wm - offset * 2 - 2));
						context.DrawText(ftwork, new Point(x - ftwork.Width / 2, h - offset - 2));
						context.DrawText(textRest, new Point(xr - textRest.Width / 2, rm - offset - 2));
						context.DrawText(ftrd, new Point(xr - ftrd.Width / 2, rm - offset * 2 - 2));
						context.DrawText(ftrest, new Point(xr - ftrest.Width / 2, h - offset - 2));
					}
				}
			}
		}

		/// <summary>
		/// Value labels use the UI culture at size 10, while the marker letters use the invariant
		/// culture at size 8.
		/// </summary>
		static FormattedText CreateText(string text, Brush brush)
		{
			return new FormattedText(text,
							CultureInfo.CurrentUICulture,
							FlowDirection.LeftToRight,
							new Typeface("Arial"),
							10,
							brush,
							1);
		}

		void DrawSymbol(DrawingContext context, Point p, int index, GraphData g)
		{
			// Series without a geometry get no symbol and no value label.
			if (g.Geometry != null)
			{
				// The geometry's origin is placed on the data point.
				context.PushTransform(new TranslateTransform(p.X, p.Y));
				context.DrawGeometry(g.Brush, null, g.Geometry);
				context.Pop();

				FormattedText text = new FormattedText(string.Format("{0:0.##}", g.Samples[index].Value),
							CultureInfo.CurrentUICulture,
							FlowDirection.LeftToRight,
							new Typeface("Arial"),
							10,
							g.Brush,
							1);

				// The value is centred above the point, 5 px clear of it.
				context.DrawText(text, new Point(p.X - text.Width / 2, p.Y - text.Height - 5));
			}
		}

		public class ComparisonData
		{
			public double ScaleX { get; set; }
			public double ScaleWorkY { get; set; }
			public double ScaleRestY { get; set; }
			public double ScaleOnsetY { get; set; }
			public WorkRestChannel[] Entries;
		}

		public class GraphData
		{
			public double ScaleX { get; set; }
			public double ScaleY { get; set; }
			public Sample[] Samples { get; set; }
			public Pen Pen { get; set; }
			public Brush Brush { get; set; }
			public Geometry Geometry { get; set; }
			public bool IsThreshold { get; set; }

			public Point GetPoint(int index, double sx, double sy, double height)
			{
				var s = Samples[index];

				// Values grow upward: Time 3 and Value 50, at 10 and 2 px per unit on a 200 px
				// chart, give (30, 100).
				return new Point(s.Time * sx, height - s.Value * sy);
			}
		}
	}
}
