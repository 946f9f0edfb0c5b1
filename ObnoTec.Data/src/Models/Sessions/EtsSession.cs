/*
 * Session record for an ETS run. CalculateStatistics first passes each channel's EMG and stim
 * samples to its EtsChannel. It then derives the session-wide average target threshold, a score
 * for channel 1 built from trial onsets, and the total stimulation time from the Stim1 samples.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObnoTec.Data;

namespace ObnoTec.Models.Sessions {
    public class EtsSession : Session {
        [Jagged] public Channels.EtsChannel Channel1 { get; set; }
        [Jagged] public Channels.EtsChannel Channel2 { get; set; }

        public TimeSpan WorkTime { get; set; }
        public TimeSpan RestTime { get; set; }
        public TimeSpan StimTime { get; set; }
        public int Trials { get; set; }
        public int ElectrodeDischargeTime { get; set; }
        public double Rate { get; set; }
        public double Width { get; set; }
        public double RampUpDown { get; set; }
        public double AverageTargetThreshold { get; set; }
        public double AverageScore { get; set; }

        public EtsSession() {
            Channel1 = new Channels.EtsChannel();
            Channel2 = new Channels.EtsChannel();
        }
        /// <summary>
        /// Reads the threshold from this.Graph, not from the graph argument, so the Graph property
        /// and its Channel1Threshold must be set before calling. AverageScore and StimTime are left
        /// unchanged when their source arrays are null or empty.
        /// </summary>
        public override void CalculateStatistics(Graph graph) {
            Channel1.CalculateStatistics(graph.Channel1Emg, graph.Stim1);
            Channel2.CalculateStatistics(graph.Channel2Emg, graph.Stim2);

            // Calculate average target threshold
            AverageTargetThreshold = this.Graph.Channel1Threshold.GetAverageThreshold(this.TotalTime.TotalSeconds);

            // Calculate Average Score based on channel1
            if (graph.Channel1Emg != null && graph.Channel1Emg.Length > 0) {
                double workTime = this.WorkTime.TotalSeconds;
                double trialStartTime = 0;
                double trialTimeOnThreshold = 0;

                bool onsetFound = false;
                const SampleType onsetMask = SampleType.ThresholdCrossUp | SampleType.ThresholdCrossDown;

                // A sample carrying all NormalMep flags starts a new trial. Before the first such
                // sample, onsets are measured from time 0.
                foreach (var sample in graph.Channel1Emg) {
                    if ((sample.Type & (SampleType.NormalMep)) == (SampleType.NormalMep)) {
                        trialStartTime = sample.Time;

                        graph.Channel1Threshold.GetThresholdAt(sample.Time);

                        onsetFound = false;
                    }

                    // Only the first threshold crossing in each trial counts, and only if it falls
                    // within WorkTime. It adds (workTime - onset) / workTime. For example,
                    // WorkTime 10 s and an onset at 2 s add 0.8. With WorkTime 0, nothing is
                    // added.
                    if (!onsetFound && (sample.Type & onsetMask) != 0) {
                        double onsetTime = sample.Time - trialStartTime;
                        if (onsetTime < workTime) {
                            trialTimeOnThreshold += (workTime - onsetTime) / workTime;
                            onsetFound = true;
                        }
                    }
                }

                // The score is the mean per-trial fraction as a percentage. For example, fractions
                // adding up to 3.2 with Trials 5 give 64. Trials should be positive, because 0
                // makes this double division give Infinity or NaN.
                AverageScore = 100 * trialTimeOnThreshold / this.Trials;
            }

            // Calculate Stim Time
            if (graph.Stim1 != null && graph.Stim1.Length > 0) {
                double stimTimeInSeconds = 0;
                double stimSessionStart = -1;

                // Adds up the on intervals: the first sample that is not StimOff opens an
                // interval, and the next StimOff closes it. For example, on at 1, on at 2, off at
                // 5, on at 7 and off at 9 give (5-1) + (9-7) = 6 s. An interval still open at the
                // end is not counted.
                foreach (var sample in graph.Stim1) {
                    if ((sample.Type & SampleType.StimOff) == SampleType.StimOff) {
                        if (stimSessionStart != -1) {
                            stimTimeInSeconds += sample.Time - stimSessionStart;
                            stimSessionStart = -1;
                        }
                    } else {
                        if (stimSessionStart == -1) {
                            stimSessionStart = sample.Time;
                        }
                    }
                }

                StimTime = TimeSpan.FromSeconds(stimTimeInSeconds);
            }
        }
    }
}
