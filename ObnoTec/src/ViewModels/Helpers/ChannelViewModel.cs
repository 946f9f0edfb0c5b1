/*
 * Holds one channel's live readout (value, min, max, average) and its sample series for graphs.
 * New samples go into Samples, which is capped at a window of 3000; older samples move in order to
 * an archival list, and GetData joins both lists back together. Each sample also goes to the 4x,
 * 16x, 64x and 256x collections in a chain. SetData reloads a whole recording without per-sample
 * change notifications, and RefreshArtifacts re-marks every stored sample against artefact time
 * ranges.
 */
using ObnoTec.Communication;
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ObnoTec.ViewModels.Helpers
{
	public class ChannelViewModel : ViewModel
	{
		private const int UI_WINDOW_SIZE = 3000;

		/// <summary>
		/// A counter that cycles 1, 2, 0 so that Value is announced only on every third live
		/// sample.
		/// </summary>
		private int nth;

		private int samplesCount;

		private double sum;

		private double _value;

		private double _min;

		private double _max;

		private double _avg;

		private WideNarrow _filter;

		private DeviceState _mode;

		private bool _isModeVisible;

		/// <summary>
		/// While set, statistics go straight to the backing fields without notifications; SetData
		/// raises the notifications once at the end.
		/// </summary>
		private bool settingData;

		/// <summary>
		/// While set, Samples keeps every sample, so a reloaded recording is never split into the
		/// archival list.
		/// </summary>
		private bool bypassUiWindowLimit;

		private double lastTime;

		private string _valueUnit;

		/// <summary>
		/// Samples pushed out of the UI window, kept in arrival order ahead of Samples.
		/// </summary>
		private List<Sample> archivalSamples = new List<Sample>();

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
					NotifyChange("Value");
				}
			}
		}

		public double Min
		{
			get
			{
				return _min;
			}
			set
			{
				if (_min != value)
				{
					_min = value;
					NotifyChange(() => Min);
				}
			}
		}

		public double Max
		{
			get
			{
				return _max;
			}
			set
			{
				if (_max != value)
				{
					_max = value;
					NotifyChange(() => Max);
				}
			}
		}

		public double Avg
		{
			get
			{
				return _avg;
			}
			set
			{
				if (_avg != value)
				{
					_avg = value;
					NotifyChange(() => Avg);
				}
			}
		}

		public WideNarrow Filter
		{
			get
			{
				return _filter;
			}
			set
			{
				if (_filter != value)
				{
					_filter = value;
					NotifyChange(() => Filter);
					NotifyChange(() => FilterText);
				}
			}
		}

		public string FilterText
		{
			get
			{
				// Any non-zero Filter value reads as "Off".
				if (Filter != 0)
				{
					return "Off";
				}
				return "On";
			}
		}

		public DeviceState Mode
		{
			get
			{
				return _mode;
			}
			set
			{
				if (_mode != value)
				{
					_mode = value;
					NotifyChange(() => Mode);
				}
			}
		}

		public bool IsModeVisible
		{
			get
			{
				return _isModeVisible;
			}
			set
			{
				if (_isModeVisible != value)
				{
					_isModeVisible = value;
					NotifyChange(() => IsModeVisible);
				}
			}
		}

		public string ValueUnit
		{
			get
			{
				return _valueUnit ?? "µV";
			}
			set
			{
				_valueUnit = value;
				NotifyChange("ValueUnit");
			}
		}

		public ObservableCollection<Sample> Samples { get; private set; }

		public ObservableCollection<Sample> WorkRestLines { get; private set; }

		public SamplesObservableCollection Samples4x { get; private set; }

		public SamplesObservableCollection Samples16x { get; private set; }

		public SamplesObservableCollection Samples64x { get; private set; }

		public SamplesObservableCollection Samples256x { get; private set; }

		public ChannelViewModel()
		{
			WorkRestLines = new ObservableCollection<Sample>();
			Samples = new ObservableCollection<Sample>();
			Samples4x = new SamplesObservableCollection();
			Samples16x = new SamplesObservableCollection();
			Samples64x = new SamplesObservableCollection();
			Samples256x = new SamplesObservableCollection();
		}

		public void Clear()
		{
			samplesCount = 0;
			lastTime = 0.0;
			sum = 0.0;
			Value = 0.0;
			Min = 0.0;
			Max = 0.0;
			Avg = 0.0;
			archivalSamples.Clear();
			WorkRestLines.Clear();
			Samples.Clear();
			Samples4x.Clear();
			Samples16x.Clear();
			Samples64x.Clear();
			Samples256x.Clear();
		}

		public void AddSample(Sample sample, bool add = true)
		{
			// Samples older than the last added one are ignored. With add false, only the
			// statistics change, and lastTime does not move.
			if (sample.Time >= lastTime)
			{
				double value = sample.Value;
				SampleType type = sample.Type;
				// Statistics skip samples that have flag 16 set or any flag in mask 260.
				if (((int)type & 16) != 16 && ((int)type & 260) == 0)
				{
					sum += value;
					double min = ((samplesCount != 0) ? Math.Min(_min, value) : value);
					double max = ((samplesCount != 0) ? Math.Max(_max, value) : value);
					// The average is truncated to an integer. For example, samples 10, 11 and 13
					// give a sum of 34 over 3, so the average is 11.
					int avg = (int)(sum / ++samplesCount);
					if (settingData)
					{
						_value = value;
						_avg = avg;
						_min = min;
						_max = max;
					}
					else
					{
						int turn = (nth = (nth + 1) % 3);
						if (turn == 0)
						{
							Value = value;
						}
						Avg = avg;
						Min = min;
						Max = max;
					}
				}
				if (add)
				{
					InternalAddSample(sample);
					lastTime = sample.Time;
				}
			}
		}

		/// <summary>
		/// Returns true when the work/rest state asked for differs from flag 1 on the newest UI
		/// sample. Always returns false when there are no samples yet.
		/// </summary>
		public bool ShouldInsertLine(bool work)
		{
			if (Samples.Count == 0)
			{
				return false;
			}
			bool flag = ((int)Samples.Last().Type & 1) == 1;
			return work != flag;
		}

		public string GetMemoryInfo()
		{
			return $"Archival: {archivalSamples.Count}, UI: {Samples.Count}, Total: {archivalSamples.Count + Samples.Count}";
		}

		public Sample[] GetData()
		{
			// Returns null, not an array, when fewer than two samples are stored in total.
			if (archivalSamples.Count + Samples.Count <= 1)
			{
				return null;
			}
			return archivalSamples.Concat(Samples).ToArray();
		}

		public void SetData(Sample[] samples)
		{
			try
			{
				settingData = true;
				bypassUiWindowLimit = true;
				// Clear runs inside the flags, so its resets are also written without separate
				// announcements until the finally block.
				Clear();
				if (samples != null)
				{
					foreach (Sample sample in samples)
					{
						AddSample(sample);
					}
				}
			}
			finally
			{
				bypassUiWindowLimit = false;
				settingData = false;
				NotifyChange(() => Value);
				NotifyChange(() => Avg);
				NotifyChange(() => Max);
				NotifyChange(() => Min);
			}
		}

		public void RefreshArtifacts(IEnumerable<GraphMarker> artifacts)
		{
			// Turns marker times into second ranges whose ends are both inclusive, then sets or
			// clears the Artefact flag on the samples in all six lists.
			var collection = (from a in artifacts
							  select new Range
							  {
								  From = a.StartTime.TotalSeconds,
								  To = a.EndTime.TotalSeconds
							  }).ToArray();
			RefreshArtifactsInList(archivalSamples, collection);
			RefreshArtifactsInList(Samples, collection);
			RefreshArtifactsInList(Samples4x, collection);
			RefreshArtifactsInList(Samples16x, collection);
			RefreshArtifactsInList(Samples64x, collection);
			RefreshArtifactsInList(Samples256x, collection);
		}

		private static void RefreshArtifactsInList(IList<Sample> samples, Range[] ranges)
		{
			for (int i = 0; i < samples.Count; i++)
			{
				double time = samples[i].Time;
				SampleType type = samples[i].Type;
				if (IsInRange(ranges, time))
				{
					type |= SampleType.Artifact;
				}
				else
				{
					type &= ~SampleType.Artifact;
				}
				if (type != samples[i].Type)
				{
					// Only samples whose flag actually changes are replaced, so the collections
					// raise replace notifications just for those.
					samples[i] = Sample.Create(samples[i].time, samples[i].value, type);
				}
			}
		}

		private void InternalAddSample(Sample sample)
		{
			if (((int)sample.Type & 8) == 8)
			{
				WorkRestLines.Add(sample);
			}
			Samples.Add(sample);
			// Keeps Samples at 3000: each sample added past that moves the oldest one to the
			// archival list.
			if (!bypassUiWindowLimit && Samples.Count > UI_WINDOW_SIZE)
			{
				archivalSamples.Add(Samples[0]);
				Samples.RemoveAt(0);
			}
			// Because && short-circuits, a coarser collection receives the sample only when the
			// finer one's AddSample returned true. The sample is passed by ref, so any change a
			// level makes is what the next level sees.
			if (Samples4x.AddSample(ref sample) && Samples16x.AddSample(ref sample) && Samples64x.AddSample(ref sample))
			{
				Samples256x.AddSample(ref sample);
			}
		}

		private static bool IsInRange(Range[] ranges, double time)
		{
			foreach (Range range in ranges)
			{
				if (time >= range.From && time <= range.To)
				{
					return true;
				}
			}
			return false;
		}

		private struct Range
		{
			public double From;

			public double To;
		}
	}
}
