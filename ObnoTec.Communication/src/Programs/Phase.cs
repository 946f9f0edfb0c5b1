using System;

namespace ObnoTec.Communication.Programs
{
    /// <summary>
    /// Represents a phase of a program in normal mode.
    /// </summary>
    public class Phase
    {
        /// <summary>
        /// Type of the current phase.
        /// </summary>
        public PhaseType Type { get; set; }

        /// <summary>
        /// Duration time of the current phase.
        /// </summary>
        public TimeSpan Time { get; set; }

        /// <summary>
        /// Stimulation worktime in milliseconds.
        /// </summary>
        public int WorkRate { get; set; }

        /// <summary>
        /// Stimulation pause time in milliseconds.
        /// </summary>
        public int RestRate { get; set; }

        /// <summary>
        /// Stimulation pulse width in microseconds.
        /// </summary>
        public int WorkWidth { get; set; }

        /// <summary>
        /// Stimulation pulse width in microseconds.
        /// </summary>
        public int RestWidth { get; set; }

        /// <summary>
        /// Stimulation ramp up time in seconds.
        /// </summary>
        public double RampUp { get; set; }

        /// <summary>
        /// Stimulation ramp down time in seconds.
        /// </summary>
        public double RampDown { get; set; }

        /// <summary>
        /// Duration in seconds.
        /// </summary>
        public double WorkTime { get; set; }

        /// <summary>
        /// Duration in seconds.
        /// </summary>
        public double RestTime { get; set; }

        /// <summary>
        /// Duration in seconds.
        /// </summary>
        public double StimTime { get; set; }

        /// <summary>
        /// How many times to repeat the given phase.
        /// Phase repetitions are available only in Intermediate and Expert mode.
        /// </summary>
        public int Trials { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="time">Time duration in minutes.</param>
        public Phase(PhaseType type, double time)
        {
            Type = type;
            // We are using binary compatibility, so not truncating the seconds is correct
            Time = new TimeSpan(0, (int)time, (int)(time * 100) % 100);
        }
    }
}
