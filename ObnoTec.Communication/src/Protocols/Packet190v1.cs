/*
 * Types that hold one session downloaded from a RalveTro device: the mode it ran in, the patient's
 * name, and the session's settings, results and per-channel figures. The structs are plain mutable
 * fields with no logic of their own.
 */
using ObnoTec.Models.Sessions;
using System;

namespace ObnoTec.Communication.Protocols.Packet190v1
{
    /// <summary>Therapy mode a RalveTro device reports for a session.</summary>
    public enum VitalMode : byte
    {
        /// <summary>
        /// Members take 0 to 12 in declaration order, so inserting or moving one renumbers every
        /// member after it.
        /// </summary>
        Idle,
        SwallowDetection,
        AirwayProtection,
        TwoChannelsEstim,
        TwoChannelsCoordination,
        TwoChannelsPulseCross,
        TwoChannelsPulseSimult,
        LiftedLegExerciser,
        DiaphragmTraining,
        SmallPumpWithStim,
        PressureUlcerPrevention,
        SEMGBiofeedback,
        HeartBeat
    }

    /// <summary>Patient record of a downloaded RalveTro session (packet 190).</summary>
    public struct PatientData
    {
        public string Name;
    }

    /// <summary>Statistics of one downloaded RalveTro session (packet 190).</summary>
    public struct SessionStatistics
    {
        public struct Channel
        {
            /// <summary>
            /// Same figures, in the same order, as PacketWriter writes for a RalveTroChannel, which
            /// also adds a Unit.
            /// </summary>
            public double MaxThrs, MinThrs, AvgThrs, MaxWork, AvgWork, AvgBaseline;
            public uint TimeAboveThreshold;
        }

        public struct Point
        {
            public ushort x, y;
        }

        /// <summary>
        /// Differs from Type below only in case: this one is a VitalMode, that one a RalveTroMode.
        /// </summary>
        public VitalMode type;
        public DateTime Date;
        public TimeSpan Time;
        public RalveTroMode Type;
        public RalveTroChannelMode ChannelMode;
        public RalveTroSessionFlags Flags;
        public ushort PulseWidth;
        public byte Frequency, WorkTime, EvenWorkTime, RestTime;
        public double RampUp, RampDown, Delay, HoldTime;
        public byte StimTime;
        public double Thrs1, Thrs2;
        public byte TrialsGoal, TrialsAchieved;
        public double AverageTriggerTime;
        public ushort TriggeredTrials;
        public double AvgStim1, AvgStim2, AvgStim3, AvgStim4;
        public double WeightLbs, FOIS;
        public byte ElectrodesPic;
        public Point Electrode1, Electrode2, Electrode3, Electrode4;
        public Channel Channel1, Channel2;
    }
}
