/*
 * Small numeric helpers for linear interpolation, generic clamping, and pound/kilogram conversion
 * to whole numbers.
 */
using System;

namespace ObnoTec
{
    public static class MathHelper
    {
        /// <summary>
        /// t is not clamped, so a=0, b=10, t=1.5 gives 15.
        /// </summary>
        public static double Lerp(double a, double b, double t) => a + (b - a) * t;

        public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0)
                return min;
            if (value.CompareTo(max) > 0)
                return max;
            return value;
        }

        public const double KgPerLb = 0.45359237;

        /// <summary>
        /// Results are rounded, so a round trip can drift: 10 lbs gives 4.54 kg, which rounds to 5
        /// kg, and 5 kg converts back to 11 lbs.
        /// </summary>
        public static int LbsToKg(double lbs) => (int)Math.Round(lbs * KgPerLb);
        public static int KgToLbs(double kg) => (int)Math.Round(kg / KgPerLb);
    }
}
