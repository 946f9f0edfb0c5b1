/*
 * Draws a column of four caption lines (rate, pulse width, ramp up, ramp down) at each stimulation
 * sample whose Type is not the default. Each column is placed at the sample's time, scaled so that
 * ScaleX time units span the control's width. Samples, ScaleX and the four label texts cause a
 * full redraw. Offset never redraws: it only slides the drawn content left through a render
 * transform. Formatted strings are cached by their full text, so repeated renders reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
	public class StimParamsCaptions : FrameworkElement
	{
		/// <summary>
		/// When the list implements INotifyCollectionChanged the control subscribes to it, so
		/// adding or removing samples redraws without reassigning the property.
		/// </summary>
		public static readonly DependencyProperty SamplesProperty = DependencyProperty.Register(nameof(Samples), typeof(IList<StimSample>),
			typeof(StimParamsCaptions), new UIPropertyMetadata(null, CollectionChangedCallback));

		/// <summary>
		/// Number of time units that fill ActualWidth; it sets both the caption positions and the
		/// scroll distance per Offset unit.
		/// </summary>
		public static readonly DependencyProperty ScaleXProperty = DependencyProperty.Register(nameof(ScaleX), typeof(double),
			typeof(StimParamsCaptions), new UIPropertyMetadata(1.0, ValuesChangedCallback));

		/// <summary>
		/// Scroll position in the same time units as StimSample.Time; it only drives the render
		/// transform, so changing it does not rebuild captions.
		/// </summary>
		public static readonly DependencyProperty OffsetProperty = DependencyProperty.Register(nameof(Offset), typeof(double),
			typeof(StimParamsCaptions), new UIPropertyMetadata(0.0, OffsetChangedCallback));

		/// <summary>
		/// Label prefix for each value; changing one redraws and produces new cache keys, because
		/// the label is part of each cached string.
		/// </summary>
		public static readonly DependencyProperty RateTextProperty = DependencyProperty.Register(nameof(RateText), typeof(string),
			typeof(StimParamsCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));

		public static readonly DependencyProperty WidthTextProperty = DependencyProperty.Register(nameof(WidthText), typeof(string),
			typeof(StimParamsCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));

		public static readonly DependencyProperty RampUpTextProperty = DependencyProperty.Register(nameof(RampUpText), typeof(string),
			typeof(StimParamsCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));

		public static readonly DependencyProperty RampDownTextProperty = DependencyProperty.Register(nameof(RampDownText), typeof(string),
			typeof(StimParamsCaptions), new UIPropertyMetadata(null, ValuesChangedCallback));

		public IList<StimSample> Samples
		{
			get { return (IList<StimSample>)GetValue(SamplesProperty); }
			set { SetValue(SamplesProperty, value); }
		}
		public double ScaleX
		{
			get { return (double)GetValue(ScaleXProperty); }
			set { SetValue(ScaleXProperty, value); }
		}
		public double Offset
		{
			get { return (double)GetValue(OffsetProperty); }
			set { SetValue(OffsetProperty, value); }
		}

		public string RateText
		{
			get { return (string)GetValue(RateTextProperty); }
			set { SetValue(RateTextProperty, value); }
		}
		public string WidthText
		{
			get { return (string)GetValue(WidthTextProperty); }
			set { SetValue(WidthTextProperty, value); }
		}
		public string RampUpText
		{
			get { return (string)GetValue(RampUpTextProperty); }
			set { SetValue(RampUpTextProperty, value); }
		}
		public string RampDownText
		{
			get { return (string)GetValue(RampDownTextProperty); }
			set { SetValue(RampDownTextProperty, value); }
		}

		/// <summary>
		/// Keyed by the complete caption string, label and value together; entries are kept across
		/// renders and reused whenever the same text recurs.
		/// </summary>
		Dictionary<string, Tuple<FormattedText, Size>> cache = new Dictionary<string, Tuple<FormattedText, Size>>();
		/// <summary>
		/// Rebuilt from scratch at the start of each render that has samples.
		/// </summary>
		List<TextBox> texts = new List<TextBox>();

		/// <summary>
		/// One caption column: its four lines, its left edge X, and Size, the width of its widest
		/// line, which the overlap test uses.
		/// </summary>
		struct TextBox
		{
			public FormattedText Rate;
			public FormattedText Width;
			public FormattedText RampUp;
			public FormattedText RampDown;
			public double Size;
			public double X;
		}

		public StimParamsCaptions()
		{
			// Captions are decoration only, so mouse input passes through to whatever lies
			// underneath.
			IsHitTestVisible = false;
			Loaded += (s, e) =>
			{
				if (Samples is INotifyCollectionChanged n)
				{
					n.CollectionChanged -= CollectionChangedCallback;
					n.CollectionChanged += CollectionChangedCallback;
				}
				InvalidateVisual();
			};
			Unloaded += (s, e) =>
			{
				if (Samples is INotifyCollectionChanged n)
					n.CollectionChanged -= CollectionChangedCallback;
			};
		}

		protected override void OnRender(DrawingContext context)
		{
			base.OnRender(context);

			var ww = ActualWidth;
			var x = Offset;

			// Pixels per time unit; for example, ActualWidth 800 and ScaleX 20 give 40, so a
			// sample at Time 5 lands at x 200.
			var r = ww / ScaleX;

			var samples = Samples;

			if (samples != null)
			{
				texts.Clear();
				for (int i = 0; i < samples.Count; i++)
				{
					var sample = samples[i];
					var xx = sample.Time * r;

					// Only samples with a non-default Type start a caption; the others only occupy
					// time.
					if (sample.Type != default(StimType))
						texts.Add(GetTextBox(xx, sample));
				}

				if (texts.Count > 0)
				{
					// Starting far left of the first caption lets the first one always pass the
					// check.
					var left = texts[0].X - 1000;
					foreach (var text in texts)
					{
						// If any caption starts before the right edge of the one before it,
						// nothing is drawn at all rather than overlapping text; times out of order
						// trip this too.
						if (text.X < left)
							return;

						left = text.X + text.Size;
					}

					foreach (var text in texts)
					{
						// Lines are stacked 15 px apart from the top, which leaves room for the
						// 12-unit font used in GetText.
						context.DrawText(text.Rate, new Point(text.X, 0));
						context.DrawText(text.Width, new Point(text.X, 15));
						context.DrawText(text.RampUp, new Point(text.X, 30));
						context.DrawText(text.RampDown, new Point(text.X, 45));
					}
				}
			}
		}

		TextBox GetTextBox(double x, StimSample s)
		{
			TextBox box = new TextBox();
			var rate = GetText($"{RateText}: {s.Rate} Hz");
			var width = GetText($"{WidthText}: {s.Width} µS");
			var up = GetText($"{RampUpText}: {s.RampUp :0.#} µS");
			var down = GetText($"{RampDownText}: {s.RampDown :0.#} µS");

			box.Rate = rate.Item1;
			box.Width = width.Item1;
			box.RampUp = up.Item1;
			box.RampDown = down.Item1;
			// Captions start 2 px right of the sample's x position.
			box.X = x + 2;
			// Column width is the widest of the four lines; for example, widths 60, 75, 70 and 72
			// give 75.
			box.Size = Math.Max(Math.Max(rate.Item2.Width, width.Item2.Width), Math.Max(up.Item2.Width, down.Item2.Width));

			return box;
		}

		Tuple<FormattedText, Size> GetText(string text)
		{
			// A cache hit returns the same FormattedText object, so each distinct string is
			// measured only once.
			if (!cache.TryGetValue(text, out var size))
			{
				// Create the initial formatted text string.
				var ft = new FormattedText(
					text,
					System.Globalization.CultureInfo.CurrentCulture,
					FlowDirection.LeftToRight,
					new Typeface("Arial"),
					12,
					Brushes.Black,
					1.0);

				Size s = new Size(ft.Width, ft.Height);

				size = new Tuple<FormattedText, Size>(ft, s);

				cache.Add(text, size);
			}

			return size;
		}

		void UpdateRenderTransform()
		{
			// With ActualWidth 800, ScaleX 20 and Offset 5, the content moves 200 px left, which
			// puts the sample at Time 5 at the left edge. ActualWidth is read at call time.
			RenderTransform = new TranslateTransform(-(ActualWidth / ScaleX) * Offset, 0);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			UpdateRenderTransform();
		}

		/// <summary>
		/// Attached to the current collection; any change just schedules a redraw.
		/// </summary>
		void CollectionChangedCallback(object sender, NotifyCollectionChangedEventArgs e)
		{
			InvalidateVisual();
		}

		static void CollectionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			StimParamsCaptions control = d as StimParamsCaptions;

			var oldValue = e.OldValue as INotifyCollectionChanged;
			var newValue = e.NewValue as INotifyCollectionChanged;

			// Unsubscribing the old list stops it from redrawing this control after it has been
			// replaced.
			if (oldValue != null)
				oldValue.CollectionChanged -= control.CollectionChangedCallback;

			if (newValue != null)
				newValue.CollectionChanged += control.CollectionChangedCallback;

			control.InvalidateVisual();
		}

		static void ValuesChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			StimParamsCaptions control = d as StimParamsCaptions;

			control.InvalidateVisual();
			// ScaleX feeds the transform as well as the positions, so both are refreshed.
			control.UpdateRenderTransform();
		}

		static void OffsetChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			StimParamsCaptions control = d as StimParamsCaptions;

			// Positions in OnRender ignore Offset, so only the transform needs updating.
			control.UpdateRenderTransform();
		}
	}
}
