/*
 * Copies session summaries read from the device into database records. Each per-channel summary
 * becomes a WorkRestChannel or a DeviceChannel, and a daily entry either becomes a new
 * HomeReportEntry or fills an existing DeviceSession. The device phase and mode enums are mapped
 * to the stored Phase and ProtocolType. The unit text is chosen from the channel's pressure mode,
 * and the protocol comes from which times are nonzero.
 */
using ObnoTec.Communication;
using ObnoTec.Models;
using ObnoTec.Models.Channels;
using ObnoTec.Models.Sessions;
using System;

namespace ObnoTec
{
    /// <summary>
    /// Extensions for converting from device model or communication model to database model.
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        /// Copies the same fields as ToDeviceChannel except AverageThreshold, which HomeReportEntry
        /// keeps once for the whole entry.
        /// </summary>
        public static WorkRestChannel ToWorkRestChannel(this DailyEntryChannel channel)
        {
            return new WorkRestChannel()
            {
                WorkAverage = channel.WorkAverage,
                RestAverage = channel.RestAverage,
                WorkAverageDeviation = channel.WorkAverageDeviation,
                RestAverageDeviation = channel.RestAverageDeviation,
                Peak = channel.Peak,
                Minimum = channel.Minimum,
                AverageOnset = channel.AverageOnset,
                AverageRelease = channel.AverageRelease,
                ValidOnsets = channel.ValidOnsets,
                ValidReleases = channel.ValidReleases,
                Unit = channel.InPressureMode ? "mmHg" : "µV",
            };
        }

        /// <summary>
        /// Unlike ToWorkRestChannel, each channel keeps its own AverageThreshold here.
        /// </summary>
        public static DeviceChannel ToDeviceChannel(this DailyEntryChannel channel)
        {
            return new DeviceChannel()
            {
                WorkAverage = channel.WorkAverage,
                RestAverage = channel.RestAverage,
                WorkAverageDeviation = channel.WorkAverageDeviation,
                RestAverageDeviation = channel.RestAverageDeviation,
                Peak = channel.Peak,
                Minimum = channel.Minimum,
                AverageOnset = channel.AverageOnset,
                AverageRelease = channel.AverageRelease,
                ValidOnsets = channel.ValidOnsets,
                ValidReleases = channel.ValidReleases,
                AverageThreshold = channel.AverageThreshold,
                Unit = channel.InPressureMode ? "mmHg" : "µV",
            };
        }

        /// <summary>
        /// DailyEntry carries no patient or date, so the caller passes them in. Only Channel1's
        /// AverageThreshold is stored; Channel2's is not copied.
        /// </summary>
        public static HomeReportEntry ToHomeReportEntry(this DailyEntry entry, long patientId, DateTime date)
        {
            return new HomeReportEntry()
            {
                Date = date,
                PatientId = patientId,
                Channel1 = entry.Channel1.ToWorkRestChannel(),
                Channel2 = entry.Channel2.ToWorkRestChannel(),
                AverageThreshold = entry.Channel1.AverageThreshold,
                AverageScore = entry.AverageScore,
                AveragemA1 = entry.AveragemA1,
                AveragemA2 = entry.AveragemA2,
                AveragemA3 = entry.AveragemA3,
                AveragemA4 = entry.AveragemA4,
                Stim1 = entry.Stim1,
                Stim2 = entry.Stim2,
                Stim3 = entry.Stim3,
                Stim4 = entry.Stim4,
                EtsTime = entry.EtsTime,
                EtsStimTime = entry.EtsStimTime,
                EmgTime = entry.EmgTime,
                StimTime = entry.StimTime,
                SessionTime = entry.SessionTime,
            };
        }

        /// <summary>
        /// Overwrites the session's fields in place, and any session field not set here keeps its
        /// earlier value.
        /// </summary>
        public static void SetFieldsFrom(this DeviceSession session, DailyEntry v)
        {
            session.Channel1 = v.Channel1.ToDeviceChannel();
            session.Channel2 = v.Channel2.ToDeviceChannel();
            session.AverageScore = v.AverageScore;
            session.AveragemA1 = v.AveragemA1;
            session.AveragemA2 = v.AveragemA2;
            session.AveragemA3 = v.AveragemA3;
            session.AveragemA4 = v.AveragemA4;
            session.Stim1 = v.Stim1;
            session.Stim2 = v.Stim2;
            session.Stim3 = v.Stim3;
            session.Stim4 = v.Stim4;
            session.EtsTime = v.EtsTime;
            session.EtsStimTime = v.EtsStimTime;
            session.EmgTime = v.EmgTime;
            session.StimTime = v.StimTime;
            // TotalTime counts EMG, ETS and stim time but not EtsStimTime: 10 min EMG + 5 min ETS
            // + 0 stim gives 15 min.
            session.TotalTime = v.EmgTime + v.EtsTime + v.StimTime;
            session.ClinicalMode = (int)v.ClinicalMode;
            session.Program = v.Program;
            // The protocol follows the first nonzero time in the order ETS, stim, EMG. A session
            // with 5 min ETS and 3 min stim is ETS, and one with all times zero is EMG.
            if (session.EtsTime != TimeSpan.Zero)
                session.Protocol = ProtocolType.Ets;
            else if (session.StimTime != TimeSpan.Zero)
                session.Protocol = ProtocolType.DeviceControlledStim;
            else
                session.Protocol = ProtocolType.DeviceControlledEmg;
        }

        /// <summary>
        /// Every value other than EMG and ETS maps to ESTIM.
        /// </summary>
        public static Phase ToPhase(this EmgEtsStim phase)
        {
            if (phase == EmgEtsStim.EMG)
                return Phase.Emg;
            if (phase == EmgEtsStim.ETS)
                return Phase.Ets;
            return Phase.Stim;
        }

        public static ProtocolType ToProtocol(this ClinicalMode mode, int program)
        {
            // DeviceHelper.GetTypeOfMode picks the phase type from the mode and program. Any
            // result other than ETS or ESTIM gives EMG.
            switch (DeviceHelper.GetTypeOfMode(mode, program))
            {
                case EmgEtsStim.ETS:
                    return ProtocolType.Ets;
                case EmgEtsStim.ESTIM:
                    return ProtocolType.DeviceControlledStim;
                case EmgEtsStim.EMG:
                default:
                    return ProtocolType.DeviceControlledEmg;
            }
        }
    }
}
