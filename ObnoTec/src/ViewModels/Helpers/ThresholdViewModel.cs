/*
 * Maps a threshold and a live value onto a vertical slider of height Height with a two-part scale:
 * 0–100 fills the lower half and 100–999 fills the upper half. Each setter also announces the
 * derived properties that depend on it.
 */
using ObnoTec.Framework;
using System;
using System.Linq;

namespace ObnoTec.ViewModels.Helpers
{
	public class ThresholdViewModel : NotifyPropertyChanged
	{
		private double _value;

		private double _threshold;

		private double _height;

		private double _leftTooltipHeight;

		private double _rightTooltipHeight;

		public double Value
		{
			get
			{
				return _value;
			}
			set
			{
				if (_value != value)
				{
					_value = value;
					NotifyChange(() => Value);
					NotifyChange(() => BarHeight);
				}
			}
		}

		public double Threshold
		{
			get
			{
				return _threshold;
			}
			set
			{
				if (_threshold != value)
				{
					_threshold = value;
					NotifyChange(() => Threshold);
					NotifyChange(() => SliderValue);
					NotifyChange(() => LeftTooltipOffset);
					NotifyChange(() => RightTooltipOffset);
				}
			}
		}

		public double Height
		{
			get
			{
				return _height;
			}
			set
			{
				if (_height != value)
				{
					_height = value;
					NotifyChange(() => Height);
					NotifyChange(() => SliderValue);
					NotifyChange(() => BarHeight);
					NotifyChange(() => LeftTooltipOffset);
					NotifyChange(() => RightTooltipOffset);
				}
			}
		}

		public double LeftTooltipHeight
		{
			get
			{
				return _leftTooltipHeight;
			}
			set
			{
				if (_leftTooltipHeight != value)
				{
					_leftTooltipHeight = value;
					NotifyChange(() => LeftTooltipHeight);
					NotifyChange(() => LeftTooltipOffset);
				}
			}
		}

		public double RightTooltipHeight
		{
			get
			{
				return _rightTooltipHeight;
			}
			set
			{
				if (_rightTooltipHeight != value)
				{
					_rightTooltipHeight = value;
					NotifyChange(() => RightTooltipHeight);
					NotifyChange(() => RightTooltipOffset);
				}
			}
		}

		public double LeftTooltipOffset
		{
			get
			{
				return GetTooltipOffset(LeftTooltipHeight);
			}
		}

		public double RightTooltipOffset
		{
			get
			{
				return GetTooltipOffset(RightTooltipHeight);
			}
		}

		/// <summary>
		/// Converts between threshold and slider position. For example, with Height 200 and
		/// SliderValue 150, the offset is 0.75 and the threshold is 100 + 0.25·2·899 = 549.5.
		/// GetOffset(549.5) gives 0.75 back, so the two directions agree.
		/// </summary>
		public double SliderValue
		{
			get
			{
				return GetOffset(Threshold) * Height;
			}
			set
			{
				double offset = value / Height;
				if (offset <= 0.5)
				{
					Threshold = offset * 200.0;
				}
				else
				{
					Threshold = 100.0 + (offset - 0.5) * 2.0 * 899.0;
				}
			}
		}

		/// <summary>
		/// Leaves 4 units of margin and never drops below 1. For example, Height 204 and Value 50
		/// give 200·0.25 = 50.
		/// </summary>
		public double BarHeight
		{
			get
			{
				return Math.Max(1.0, (Height - 4.0) * GetOffset(Value));
			}
		}

		/// <summary>
		/// Measures from the top so the tooltip stays inside the slider. For example, Height 200,
		/// tooltip 20 and threshold 100 give 180·0.5 = 90.
		/// </summary>
		private double GetTooltipOffset(double tooltipHeight)
		{
			return (Height - tooltipHeight) * (1.0 - GetOffset(Threshold));
		}

		/// <summary>
		/// Up to 100 the mapping is linear to 0.5. Above 100 it adds (value−100)/1798, so 999 maps
		/// exactly to 1.0.
		/// </summary>
		private double GetOffset(double value)
		{
			if (value <= 100.0)
			{
				return value / 200.0;
			}
			return 0.5 + (value - 100.0) / 1798.0;
		}
	}
}
