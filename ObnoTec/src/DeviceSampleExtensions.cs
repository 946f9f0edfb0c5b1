/*
 * Builds a StimSample for live plotting from the device's current phase and stimulation settings
 * at a given time. EMG gives an Emg (no stimulation) sample with zero values. ETS uses one rate and one width.
 * Other phases convert the device stim type, and Burst and WaveformBME carry a rate and width
 * range while the rest carry single values.
 */
using ObnoTec.Models;
using ObnoTec.Communication;
using StimType = ObnoTec.Models.StimType;

namespace ObnoTec
{
    // Should only be used for live plotting.
    public static class DeviceSampleExtensions
    {
        public static StimSample GetStimSample(this Communication.Device device, double time)
        {
            // Every numeric field starts at zero, so fields a branch does not set stay zero.
            StimSample sample = new StimSample(time, StimType.Emg, 0, 0, 0, 0, 0, 0);
            var type = device.CurrentPhaseType;
            if (device.CurrentPhase == EmgEtsStim.EMG)
            {
                sample.Type = StimType.Emg;
            }
            else if (device.CurrentPhase == EmgEtsStim.ETS)
            {
                // ETS always uses the single rate and width, so MaxRate and MaxWidth stay 0.
                sample.Type = StimType.Ets;
                sample.RampUp = device.RampUp;
                sample.RampDown = device.RampDown;
                sample.MinRate = device.StimRate;
                sample.MinWidth = device.StimWidth;
            }
            else
            {
                sample.Type = ConvertStimType(device.StimType);
                sample.RampUp = device.RampUp;
                sample.RampDown = device.RampDown;
                // Only Burst and WaveformBME vary between a minimum and a maximum. Other types put
                // their single value in the Min fields and leave the Max fields at 0.
                if (sample.Type == StimType.Burst || sample.Type == StimType.WaveformBME)
                {
                    sample.MinRate = device.StimRateMin;
                    sample.MaxRate = device.StimRateMax;
                    sample.MinWidth = device.StimWidthMin;
                    sample.MaxWidth = device.StimWidthMax;
                }
                else
                {
                    sample.MinRate = device.StimRate;
                    sample.MinWidth = device.StimWidth;
                }
            }
            return sample;
        }

        /// <summary>
        /// Maps each device enum value to the model value of the same name, and any other value
        /// becomes Variable.
        /// </summary>
        private static StimType ConvertStimType(Communication.StimType stimType)
        {
            switch (stimType)
            {
                case Communication.StimType.BME: return StimType.BME;
                case Communication.StimType.Variable: return StimType.Variable;
                case Communication.StimType.Static: return StimType.Static;
                case Communication.StimType.Burst: return StimType.Burst;
                case Communication.StimType.Waveform: return StimType.Waveform;
                case Communication.StimType.WaveformBME: return StimType.WaveformBME;
                default: return StimType.Variable;
            }
        }
    }
}
