/*
 * Packs a signal sample into a time count, a 16-bit value and a type tag, laid out sequentially,
 * and converts these back to seconds and microvolts. Equality and hashing use the raw packed
 * fields.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoTec.Models
{
	[StructLayout(LayoutKind.Sequential)]
    public struct Sample : ICommonPacketable, IEquatable<Sample>
    {
        public uint time;
        public ushort value;
        public SampleType Type;

		public double Time
		{
			// time counts tenths of a millisecond, so 15000 reads as 1.5 s.
			get { return this.time * 0.0001; }
		}
		public double Value 
		{ 
			// If bit 15 is set, the low 15 bits hold hundredths; otherwise the whole field holds
			// tenths. For example, 0x84D2 reads as 1234 × 0.01 = 12.34.
			get { return ((this.value & (1 << 15)) == (1 << 15)) ? (this.value & 0x7fff) * 0.01 : this.value * 0.1; }
		}
        public Sample(double time, double value, SampleType type = SampleType.None)
        {
            this.time = (uint)(time * 10000d);
			// Values under 20 keep two decimals and set the flag bit, while others keep one
			// decimal, so 150.07 is stored as 1500 and reads back as 150.0.
			this.value = (value < 20d) ? (ushort)((ushort)(value * 100d) | (1 << 15)) : (ushort)(value * 10d);
            this.Type = type;
        }
        public Sample(Sample sample)
        {
            this.time = sample.time;
            this.value = sample.value;
            this.Type = sample.Type;
        }
        public override string ToString()
        {
            return string.Format(
				"({0:0.#}s; {1:0.#}uV; {2})",
				this.Time, this.Value, this.Type);
        }
        public override int GetHashCode()
        {
			return this.time.GetHashCode() ^ value.GetHashCode() ^ Type.GetHashCode();
        }
        public override bool Equals(object obj)
        {
            if (!(obj is Sample)) {
                return false;
            }
            return Equals((Sample)obj);
        }
        public bool Equals(Sample other)
        {
            return this == other;
        }
        public static bool operator ==(Sample a, Sample b)
        {
			// Compares the raw fields, so two inputs that scale to the same integers count as
			// equal.
			return a.time == b.time && a.value == b.value && a.Type == b.Type;
        }
        public static bool operator !=(Sample a, Sample b)
        {
			return a.time != b.time || a.value != b.value || a.Type != b.Type;
        }

		public static Sample Create(uint time, ushort value, SampleType type)
        {
			return new Sample { time = time, value = value, Type = type };
        }

		public static int ConvertTime(double time)
		{
			// Uses the same scaling as the time field, but returns an int.
			return (int)(time * 10000d);
		}

		public static ushort ConvertValue(double value)
		{
			return (value < 20d) ? (ushort)((ushort)(value * 100d) | (1 << 15)) : (ushort)(value * 10d);
		}
    }
}
