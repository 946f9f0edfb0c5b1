/*
 * Finds the range of time-ordered samples that falls inside a graph's visible width, by binary
 * search. A sample's x is (Time - offset) * scaleX; the range keeps one sample beyond each edge so
 * that the lines into the view are drawn.
 */
using System.Collections.Generic;
using ObnoTec.Models;

namespace ObnoTec.Controls
{
    public static class SampleHelper
    {
        /// <summary>
        /// The sample before the first one whose x is at least -thickness, or 0.
        /// </summary>
        public static int FindFirst(double scaleX, double offset, double thickness, IList<Sample> points)
        {
            int lo = 0, hi = points.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if ((points[mid].Time - offset) * scaleX < -thickness) lo = mid + 1;
                else hi = mid;
            }
            return Clamp(lo - 1, points.Count);
        }

        /// <summary>
        /// The sample after the last one whose x is at most width + thickness, or the last sample.
        /// </summary>
        public static int FindLast(double width, double scaleX, double offset, double thickness, IList<Sample> points)
        {
            int lo = 0, hi = points.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if ((points[mid].Time - offset) * scaleX <= width + thickness) lo = mid + 1;
                else hi = mid;
            }
            return Clamp(lo, points.Count);
        }

        private static int Clamp(int index, int count)
        {
            return index < 0 ? 0 : index > count - 1 ? System.Math.Max(0, count - 1) : index;
        }
    }
}
