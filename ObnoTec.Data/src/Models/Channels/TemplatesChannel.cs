/*
 * Compares an EMG trace with a template trace, interpolating the template linearly at each EMG
 * sample time within the template's time span. CalculateStatistics stores the mean absolute gap as
 * AverageDeviation. NewCalculateStatistics stores as Score the percentage of samples lying within
 * half the template line width, then runs the base statistics. Both walk the arrays with
 * forward-only indices, so both arrays must be in ascending time order.
 */
using ObnoTec.Data;
using System;
using System.Linq;

namespace ObnoTec.Models.Channels
{
    public class TemplatesChannel : OpenDisplayChannel
    {
        public TemplatesChannel()
        {
            Unit = "µV";
        }

        public double AverageDeviation { get; set; }
        public bool HasNoTemplate { get; set; }

        [Ignore]
        public double Score { get; set; }

        public void CalculateStatistics(Sample[] emg, Sample[] template)
        {
            base.CalculateStatistics(emg);

            // Fewer than two template points cannot be interpolated, so the channel is flagged as
            // having no template.
            if (template == null || template.Length <= 1)
            {
                HasNoTemplate = true;
                AverageDeviation = 0;
                return;
            }

            HasNoTemplate = false;

            if (emg == null || emg.Length <= 1)
            {
                AverageDeviation = 0;
                return;
            }

            var templateStart = template.First().Time;
            var templateEnd = template.Last().Time;

            var e = 0;
            var t = 0;
            var u = 0D;
            var n = 0;

            // Skip emg samples until we are in range of the template
            while (e < emg.Length && emg[e].Time < templateStart)
            {
                e++;
            }

            while (e < emg.Length && emg[e].Time < templateEnd)
            {
                var currentQ = emg[e];

                // Find the left template value
                while (t < (template.Length - 1) && template[t + 1].Time < currentQ.Time)
                {
                    t++;
                }

                // Once t reaches the last template point there is no right neighbour to
                // interpolate with, so the walk stops.
                if (t >= template.Length - 1)
                {
                    break;
                }

                var templateValue = GetTemplateValue(template, t, currentQ.Time);

                u += Math.Abs(templateValue - currentQ.Value);
                n++;
                e++;
            }

            // Mean absolute gap; e.g. gaps of 2, 4 and 6 over three samples give 4.
            AverageDeviation = n > 0 ? u / n : 0;
        }

        public void NewCalculateStatistics(Sample[] emg, Sample[] template, double templateWidth)
        {
            // With a single template point, start equals end, so no EMG sample falls in range and
            // Score becomes 0; a null or empty template or null EMG leaves Score unchanged.
            if (template != null && template.Length > 0 && emg != null)
            {
                var templateStart = template.First().Time;
                var templateEnd = template.Last().Time;

                var count = 0D;
                var matched = 0D;

                var e = 0;
                var t = 0;
                var halfWidth = templateWidth / 2;

                // Skip emg samples until we are in range of the template
                while (e < emg.Length && emg[e].Time < templateStart)
                {
                    e++;
                }

                while (e < emg.Length && emg[e].Time < templateEnd)
                {
                    var currentQ = emg[e];

                    // Find the left template value
                    while (t < (template.Length - 1) && template[t + 1].Time < currentQ.Time)
                    {
                        t++;
                    }

                    if (t >= template.Length - 1)
                    {
                        break;
                    }

                    var templateValue = GetTemplateValue(template, t, currentQ.Time);
                    // A sample counts as matched when its gap to the template is below half the
                    // line width; e.g. a width of 10 accepts gaps under 5.
                    matched += Math.Abs(templateValue - currentQ.Value) < halfWidth ? 1 : 0;

                    count++;
                    e++;
                }

                // Score is a percentage; e.g. 30 matched out of 40 gives 75.
                Score = count > 0 ? matched * 100 / count : 0;
            }

            base.NewCalculateStatistics(emg);
        }

        private double GetTemplateValue(Sample[] samples, int index, double time)
        {
            var left = samples[index];
            var right = samples[index + 1];
            // Passes Lerp the two neighbouring values and the fraction of the way time lies
            // between their times; e.g. time 1 between times 0 and 2 gives 0.5.
            return MathHelper.Lerp(left.Value, right.Value, (time - left.Time) / (right.Time - left.Time));
        }
    }
}
