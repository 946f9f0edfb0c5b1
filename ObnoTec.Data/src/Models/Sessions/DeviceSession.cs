/*
 * Session record for a run on a device: two DeviceChannel objects, plus per-output current and
 * stimulation figures and time totals. Its combined Stim and AveragemA figures are averages over
 * two or four outputs, and HasFourChannels decides which. Statistics are not worked out from a
 * Graph here, because CalculateStatistics throws.
 */
using System;
using System.ComponentModel.DataAnnotations;
using ObnoTec;
using ObnoTec.Data;

namespace ObnoTec.Models.Sessions {
    public class DeviceSession : Session {
        [Jagged] public Channels.DeviceChannel Channel1 { get; set; }
        [Jagged] public Channels.DeviceChannel Channel2 { get; set; }

        public int ClinicalMode { get; set; }
        public int Program { get; set; }
        public double AverageScore { get; set; }
        public double AveragemA1 { get; set; }
        public double AveragemA2 { get; set; }
        public double AveragemA3 { get; set; }
        public double AveragemA4 { get; set; }
        public double Stim1 { get; set; }
        public double Stim2 { get; set; }
        public double Stim3 { get; set; }
        public double Stim4 { get; set; }
        public TimeSpan EtsTime { get; set; }
        public TimeSpan EmgTime { get; set; }
        public TimeSpan StimTime { get; set; }
        public TimeSpan EtsStimTime { get; set; }

        public DeviceSession() {
            Channel1 = new Channels.DeviceChannel();
            Channel2 = new Channels.DeviceChannel();
        }

        /// <summary>
        /// The sum of the four values is divided by 4 when HasFourChannels is true and by 2
        /// otherwise. For example, 10, 20, 6 and 4 with four channels give 40 / 4 = 10, and 10, 20,
        /// 0 and 0 with two channels give 15.
        /// </summary>
        public double AveragemA {
            get { return (this.AveragemA1 + this.AveragemA2 + this.AveragemA3 + this.AveragemA4) / (HasFourChannels ? 4 : 2); }
        }
        public double Stim { get { return (this.Stim1 + this.Stim2 + this.Stim3 + this.Stim4) / (HasFourChannels ? 4 : 2); } }

        /// <summary>
        /// True only when HasTwoChannels is set and output 3 or 4 has a positive current or stim
        /// value.
        /// </summary>
        public bool HasFourChannels { get { return HasTwoChannels && (this.AveragemA3 > 0 || this.AveragemA4 > 0 || this.Stim3 > 0 || this.Stim4 > 0); } }

        public override void CalculateStatistics(Graph graph) {
            throw new NotSupportedException();
        }
    }
}
