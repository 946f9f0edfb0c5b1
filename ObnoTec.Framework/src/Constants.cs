/*
 * Holds application-wide limits and defaults for session settings, chart scales and graph drawing.
 * Most are compile-time constants or readonly values, but GraphsMaxStim is computed from the
 * running assembly's attributes when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObnoTec
{
    public static class Constants
    {

        public const int MinRestTime = 2;
        public const int MaxRestTime = 99;

        public const int MinWorkTime = 2;
        public const int MaxWorkTime = 99;

        public const int MinTrainingTrials = 2;
        public const int MaxTrainingTrials = 99;

        public const int MinTemplateTrials = 1;
        public const int MaxTemplateTrials = 100;

        public const int MinAssessmentTrials = 2;
        public const int MaxAssessmentTrials = 10;

        public static readonly double ChannelMax = 1999d;

        public static readonly double MinScaleX = 5d;
        public static readonly double MaxScaleX = 36000d;
        public static int DefaultPortNumber = 56432;
        public static readonly double MaxOptionsScaleX = 1800d;
        public static readonly double MinScaleY = 5d;
        public static readonly double MaxScaleY = 2000d;
        public static readonly double MinTemplateThickness = 5d;
        public static readonly double MaxTemplateThickness = 90d;

        public static readonly double GraphsTopPadding = 16.5;
        public static readonly double GraphsMarkerHeight = 20d;
        /// <summary>
        /// Evaluated once, when Constants is first touched, so
        /// FrameworkApplication.InitializeAssembly must have run by then; the value is 25 for the
        /// RalveTro build and 100 otherwise.
        /// </summary>
        public static readonly double GraphsMaxStim = FrameworkApplication.IsRalveTro ? 25d : 100d;
        public static readonly float GraphLineThickness = 2f;

        /// <summary>
        /// Six entries pairing 100 to 600 milliseconds with the labels "0.1" through "0.6"; for
        /// example, i = 3 gives 300 ms and "0.3".
        /// </summary>
        public static readonly KeyValuePair<TimeSpan, string>[] MaxTimeOfRegaValues = Enumerable.Range(1, 6)
            .Select(i => new KeyValuePair<TimeSpan, string>(TimeSpan.FromMilliseconds(100 * i), String.Format("0.{0}", i))).ToArray();

        public static readonly int[] MinMicroVoltLevelValues = new int[] { 1, 3, 5, 10, 15, 20, 30, 60, 90 };

    }

}
