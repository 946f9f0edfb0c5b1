/*
 * Holds summary statistics of one channel's samples within a marker's time window, computed once
 * in the constructor and exposed as read-only values plus derived ratios.
 */
using ObnoTec.Framework;
using ObnoTec.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ObnoTec.ViewModels
{
    public class GraphMarkerChannelViewModel : ViewModel
    {
        // Properties
        public double Minimum { get; private set; }
        public double Peak { get; private set; }
        public double Range { get { return Peak - Minimum; } }
        public double Average { get; private set; }
        public double Median { get; private set; }
        public double DeviationPercent { get; private set; }
        public double LowerQuartile { get; private set; }
        public double UpperQuartile { get; private set; }
        public double InterQuartileRange { get { return UpperQuartile - LowerQuartile; } }
        public double StandardDeviation { get; private set; }
        /// <summary>
        /// Each ratio returns 0 when its divisor is 0 instead of dividing by zero.
        /// </summary>
        public double SDByAverage { get { return Average != 0 ? StandardDeviation / Average : 0.0f; } }
        public double IQRByAverage { get { return Average != 0 ? InterQuartileRange / Average : 0.0f; } }
        public double IQRByMedian { get { return Median != 0 ? InterQuartileRange / Median : 0.0f; } }
        public double Power { get; private set; }
        public double Mode { get; private set; }
        /// <summary>
        /// Average as a fraction of peak, e.g. average 40 and peak 100 give 0.4.
        /// </summary>
        public double Mvc { get { return Peak != 0 ? Average / Peak : 0.0f; } }
        public GraphMarkerViewModel Parent { get; private set; }
        public string ValueUnit { get; private set; }
        public string PowerUnit { get; private set; }

        public GraphMarkerChannelViewModel(GraphMarkerViewModel parent, GraphMarker marker, ICollection<Sample> samples, string valueUnit)
        {
            // The marker's start and end times are passed in seconds to bound the sample window.
            StatisticsCalculator stats =
                StatisticsCalculator.Calculate(samples, marker.StartTime.TotalSeconds, marker.EndTime.TotalSeconds);

            Parent = parent;
            // A null unit shows as µV, and only mmHg selects the pressure power unit, so a null
            // unit gets [µV×Sec].
            ValueUnit = valueUnit ?? "µV";
            PowerUnit = valueUnit == "mmHg" ? "[mmHg×Sec]" : "[µV×Sec]";

            // Values are copied once here; they are not recomputed if the samples change later.
            Minimum = stats.Minimum;
            Peak = stats.Peak;
            Average = stats.Average;
            Median = stats.Median;
            DeviationPercent = stats.DeviationPercent;
            LowerQuartile = stats.LowerQuartile;
            UpperQuartile = stats.UpperQuartile;
            StandardDeviation = stats.StandardDeviation;
            Power = stats.Power;
            Mode = stats.Mode;
        }
    }
}
