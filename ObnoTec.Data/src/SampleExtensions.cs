/*
 * Treats samples as a step function in which each value holds from its sample's time until the
 * next sample's time.
 */
using System.Linq;
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec
{
	public static class SampleExtensions
	{
		/// <summary>
		/// Adds up each value times how long it holds, up to time, then divides by time: samples
		/// (0, 2) and (1, 4) with time 2 give (2·1 + 4·1) / 2 = 3.
		/// </summary>
		public static double GetAverageThreshold(this IEnumerable<Sample> samples, double time)
		{
			if(samples.Count() == 0)
				return 0;
			double threshold = 0;
			double last = -1;
			double lastTime = 0;
			foreach(var s in samples) {
				if(last == -1) {
					last = s.Value;
					lastTime = s.Time;
				}
				else {
					threshold += last * (s.Time - lastTime);
					last = s.Value;
					lastTime = s.Time;
				}
			}
			threshold += last * (time - lastTime);
			return threshold / time;
		}
		
		/// <summary>
		/// Returns the value of the last sample at or before time, or the first sample's value if
		/// none comes that early.
		/// </summary>
		public static double GetThresholdAt(this IEnumerable<Sample> samples, double time)
		{
			if(samples.Count() == 0)
				return 0;
			double last = -1;
			foreach(var s in samples) {
				if(last == -1)
					last = s.Value;
				else if(s.Time > time)
					break;
				else
					last = s.Value;
			}
			return last;
		}
		
		public static double GetMaxTime(this IEnumerable<Sample> samples)
		{
			if(samples == null || samples.Count() == 0)
				return 0;
			// Takes the last sample in sequence order, not the largest time.
			return samples.Last().Time;
		}
		
		public static double GetMaxValue(this IEnumerable<Sample> samples)
		{
			if(samples == null || samples.Count() == 0)
				return 0;
			return samples.Max(s => s.Value);
		}
		
		public static void AddStim(this ICollection<Sample> samples, double time, double value)
		{
			// A repeated value adds no sample, so each change starts one step.
			if(samples.Count == 0 || samples.Last().Value != value)
				samples.Add(new Sample(time, value));
		}
		
		public static Sample[] Rescale(this IEnumerable<Sample> samples, double time, double value)
		{
			return samples.Select(s => new Sample(s.Time * time, s.Value * value, s.Type)).ToArray();
		}
		
		public static bool IsNullOrZero(this IEnumerable<Sample> samples)
		{
			return samples == null || samples.All(s => s.Value == 0);
		}
	}
}
