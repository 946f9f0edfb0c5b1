/*
 * Tables that say which settings each phase type carries and which device property shows each
 * setting. PhaseTypeToSettings gives the setting list for a phase type, and GetPropertyName turns
 * each setting in such a list into a binding path. A setting whose device property is named
 * differently from the setting itself needs its own case in the switch; every other setting gets a
 * path built from its name.
 */
using System.Collections.Generic;

namespace ObnoTec.Communication.Protocols
{
    /// <summary>
    /// The protocol DeviceManager starts every connection with; it decodes the packets as ProtocolV1
    /// and describes which settings each phase type has.
    /// </summary>
    public class ProtocolV4 : ProtocolV1
    {
        /// <summary>Settings of an EMG-stim or ETS-stim phase outside custom mode.</summary>
        public static readonly SettingType[] EmgEtsPhase =
        {
            SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime,
            SettingType.RestTime, SettingType.Threshold, SettingType.ArtifactCancellation
        };

        /// <summary>
        /// Eleven phase types, each list opening with PhaseType; the indexer throws
        /// KeyNotFoundException for a phase type not listed. Ets and etsStim have identical lists,
        /// as do StimCon, StimBst and StimConWarmup, so changing one list leaves its twins as they
        /// were.
        /// </summary>
        public static readonly Dictionary<PhaseType, SettingType[]> PhaseTypeToSettings = new Dictionary<PhaseType, SettingType[]>
        {
            { PhaseType.Emg, new[] { SettingType.PhaseType, SettingType.WorkTime, SettingType.RestTime, SettingType.Trials, SettingType.Threshold, SettingType.SoundMode, SettingType.SoundVolume, SettingType.Emg1, SettingType.Emg2 } },
            { PhaseType.Ets, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime, SettingType.RestTime, SettingType.RampUp, SettingType.RampDown, SettingType.Threshold, SettingType.Emg1, SettingType.ArtifactCancellation } },
            { PhaseType.StimCon, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.PhaseTime } },
            { PhaseType.StimSyn, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime, SettingType.RestTime, SettingType.RampUp, SettingType.RampDown, SettingType.PhaseTime } },
            { PhaseType.StimAlt, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime, SettingType.RestTime, SettingType.RampUp, SettingType.RampDown, SettingType.Delay, SettingType.PhaseTime } },
            { PhaseType.StimMod, new[] { SettingType.PhaseType, SettingType.FrequencyLO, SettingType.FrequencyHI, SettingType.PulseLO, SettingType.PulseHI, SettingType.PhaseTime } },
            { PhaseType.StimBst, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.PhaseTime } },
            { PhaseType.StimHan, new[] { SettingType.PhaseType, SettingType.FrequencyLO, SettingType.FrequencyHI, SettingType.Pulse, SettingType.PhaseTime } },
            { PhaseType.StimConWarmup, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.PhaseTime } },
            { PhaseType.emgStim, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime, SettingType.RestTime, SettingType.RampUp, SettingType.RampDown, SettingType.Threshold, SettingType.Emg1, SettingType.Emg2, SettingType.ArtifactCancellation } },
            { PhaseType.etsStim, new[] { SettingType.PhaseType, SettingType.Frequency, SettingType.Pulse, SettingType.WorkTime, SettingType.RestTime, SettingType.RampUp, SettingType.RampDown, SettingType.Threshold, SettingType.Emg1, SettingType.ArtifactCancellation } },
        };

        /// <summary>The binding path, from a checklist view model, of the device property that shows a setting.</summary>
        public static string GetPropertyName(SettingType setting)
        {
            // Cases cover only settings whose property name differs from the setting's name; every
            // other setting falls to default.
            switch (setting)
            {
                case SettingType.PhaseType: return "Manager.Device.SettingsPhaseType";
                // Frequency and Pulse map to StimRate and StimWidth; their LO and HI variants map
                // to the Min and Max forms.
                case SettingType.Frequency: return "Manager.Device.StimRate";
                case SettingType.FrequencyLO: return "Manager.Device.StimRateMin";
                case SettingType.FrequencyHI: return "Manager.Device.StimRateMax";
                case SettingType.Pulse: return "Manager.Device.StimWidth";
                case SettingType.PulseLO: return "Manager.Device.StimWidthMin";
                case SettingType.PulseHI: return "Manager.Device.StimWidthMax";
                // PhaseTime and StimTime both bind to the one Time property.
                case SettingType.PhaseTime: return "Manager.Device.Time";
                case SettingType.StimTime: return "Manager.Device.Time";
                // Threshold binds to ThresholdType, not to a property named Threshold.
                case SettingType.Threshold: return "Manager.Device.ThresholdType";
                case SettingType.SoundMode: return "Manager.Device.BiofeedbackSound";
                case SettingType.Emg1: return "Manager.Device.Filter1";
                case SettingType.Emg2: return "Manager.Device.Filter2";
                case SettingType.Delay: return "Manager.Device.ElectrodeDischargeTime";
                // Appends the enum member's name, so SettingType.WorkTime gives
                // Manager.Device.WorkTime; renaming a member changes the path, and a value with no
                // member name gives its number.
                default: return "Manager.Device." + setting;
            }
        }
    }
}
