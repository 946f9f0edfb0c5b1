using ObnoTec.Data;
using ObnoTec.Models.Channels;
using System;

namespace ObnoTec.Models.Sessions
{
    public class RalveTroSession : Session
    {
        [Jagged]
        public RalveTroChannel Channel1 { get; set; }

        [Jagged]
        public RalveTroChannel Channel2 { get; set; }

        public RalveTroMode Type { get; set; }
        public RalveTroChannelMode ChannelMode { get; set; }
        public RalveTroSessionFlags Flags { get; set; }
        public ushort PulseWidth { get; set; }         // = the Time in ms per Pulse
        public byte Frequency { get; set; }             // = Stims per second
        public byte WorkTime { get; set; }              // The Work-Time in seconds
        public byte EvenWorkTime { get; set; }          // Similar to WorkTime but to ensure that it could be divided by 2 without remainder
        public byte RestTime { get; set; }              // The Rest-Time in seconds

        public double RampUp { get; set; }              // The ramp up time in seconds
        public double RampDown { get; set; }            // The ramp down time in seconds
        public double Delay { get; set; }               // The delay time in seconds
        public double HoldTime { get; set; }            // The hold time in seconds
        public byte StimTime { get; set; }              // The stim time in seconds
        public double Thrs1 { get; set; }               // The user entered threshold channel 1
        public double Thrs2 { get; set; }               // The user entered threshold channel 2

        public byte TrialsGoal { get; set; }            // The Number of Trials the user wants to do
        public byte TrialsAchieved { get; set; }        // The Number of Trials the User already did

        public double AverageTriggerTime { get; set; }    // The Time between the Stim Triggering and the first EMG Response 
        public ushort TriggeredTrials { get; set; }       // The Number of Trials with a valid EMG Response

        public double AvgStim1 { get; set; }            // Average Stimulus Intensity over Stim 1
        public double AvgStim2 { get; set; }            // Average Stimulus Intensity over Stim 2
        public double AvgStim3 { get; set; }            // Average Stimulus Intensity over Stim 3
        public double AvgStim4 { get; set; }            // Average Stimulus Intensity over Stim 4

        public double Stim1 => AvgStim1;
        public double Stim2 => AvgStim2;
        public double Stim3 => AvgStim3;
        public double Stim4 => AvgStim4;

        public RalveTroSession()
        {
            Channel1 = new RalveTroChannel();
            Channel2 = new RalveTroChannel();
        }

        public override void CalculateStatistics(Graph graph)
        {
            throw new NotSupportedException();
        }
    }
}
