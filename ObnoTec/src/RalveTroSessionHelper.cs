/*
 * Turns a device's session statistics record into a stored RalveTro session model. ToSession
 * picks a therapy protocol from the device mode, copies the session settings and totals field by
 * field, and calls ToChannel once for each of the two channels.
 */
using System;
using VitalMode = ObnoTec.Communication.Protocols.Packet190v1.VitalMode;

namespace ObnoTec
{
    static class RalveTroSessionHelper
    {
        /// <summary>
        /// Copies one channel's threshold and work statistics into a model channel. Only
        /// TimeAboveThreshold needs an explicit cast, to Int32; the other values are assigned as
        /// they are.
        /// </summary>
        public static Models.Channels.RalveTroChannel ToChannel(ObnoTec.Communication.Protocols.Packet190v1.SessionStatistics.Channel channel)
        {
            return new Models.Channels.RalveTroChannel()
            {
                MaxThrs = channel.MaxThrs,
                MinThrs = channel.MinThrs,
                AvgThrs = channel.AvgThrs,
                MaxWork = channel.MaxWork,
                AvgWork = channel.AvgWork,
                AvgBaseline = channel.AvgBaseline,
                TimeAboveThreshold = (Int32) channel.TimeAboveThreshold
            };
        }
		
        public static Models.Sessions.RalveTroSession ToSession(this ObnoTec.Communication.Protocols.Packet190v1.SessionStatistics stats)
        {
            Models.ProtocolType protocol;
            // Maps the device mode to a stored protocol. Several device modes share one protocol,
            // so the original mode cannot be recovered from Protocol alone.
            switch (stats.type)
            {
                case VitalMode.SwallowDetection:
                    protocol = Models.ProtocolType.RalveTroSwallows;
                    break;
                case VitalMode.AirwayProtection:
                    protocol = Models.ProtocolType.RalveTroVms;
                    break;
                case VitalMode.TwoChannelsEstim:
                    protocol = Models.ProtocolType.RalveTro;
                    break;
                // These coordination, pulse, exerciser, pump and pressure-ulcer modes are all
                // recorded as plain neuromuscular electrical stimulation.
                case VitalMode.TwoChannelsCoordination:
                case VitalMode.TwoChannelsPulseCross:
                case VitalMode.TwoChannelsPulseSimult:
                case VitalMode.LiftedLegExerciser:
                case VitalMode.DiaphragmTraining:
                case VitalMode.SmallPumpWithStim:
                case VitalMode.PressureUlcerPrevention:
                    protocol = Models.ProtocolType.RalveTroEts;
                    break;
                case VitalMode.SEMGBiofeedback:
                    protocol = Models.ProtocolType.RalveTroEmg;
                    break;
                case VitalMode.HeartBeat:
                    protocol = Models.ProtocolType.RalveTro;
                    break;
                // Idle and any mode not listed fall back to the same protocol as TwoChannelsEstim.
                // An unknown mode still produces a session instead of throwing.
                case VitalMode.Idle:
                default:
                    protocol = Models.ProtocolType.RalveTro;
                    break;
            }

            // HasTwoChannels is always true, and both Channel1 and Channel2 are always converted,
            // whatever the mode. Weight and FOIS are cast to int.
            var session = new Models.Sessions.RalveTroSession
            {
                Date = stats.Date,
                TotalTime = stats.Time,
                HasTwoChannels = true,
                Protocol = protocol,
                Channel1 = ToChannel(stats.Channel1),
                Channel2 = ToChannel(stats.Channel2),
                Type = stats.Type,
                ChannelMode = stats.ChannelMode,
                Flags = stats.Flags,
                PulseWidth = stats.PulseWidth,
                Frequency = stats.Frequency,
                WorkTime = stats.WorkTime,
                EvenWorkTime = stats.EvenWorkTime,
                RestTime = stats.RestTime,
                RampUp = stats.RampUp,
                RampDown = stats.RampDown,
                Delay = stats.Delay,
                HoldTime = stats.HoldTime,
                StimTime = stats.StimTime,
                Thrs1 = stats.Thrs1,
                Thrs2 = stats.Thrs2,
                TrialsGoal = stats.TrialsGoal,
                TrialsAchieved = stats.TrialsAchieved,
                AverageTriggerTime = stats.AverageTriggerTime,
                TriggeredTrials = stats.TriggeredTrials,
                AvgStim1 = stats.AvgStim1,
                AvgStim2 = stats.AvgStim2,
                AvgStim3 = stats.AvgStim3,
                AvgStim4 = stats.AvgStim4,
                PatientWeight = (int) stats.WeightLbs,
                FOIS = (int) stats.FOIS
            };

            return session;
        }
    }
}
