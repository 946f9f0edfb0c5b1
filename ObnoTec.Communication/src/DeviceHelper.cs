/*
 * Turns a device's ClinicalMode and program number into display names, short labels, a
 * custom-program flag and a stimulation type. It also converts raw setting values and pulls a
 * packet id from a byte array. Names come from one of two paths. Modes from SineBravo to
 * DuoBravoNU index a per-mode array by program number. All other modes map through clinicalModes
 * to a CommonMode, and that CommonMode keys the name dictionaries. The name lookups catch any
 * lookup failure and return a fallback string, while GetTypeOfMode lets a missing mode throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace ObnoTec.Communication
{
    public static class DeviceHelper
    {
        /// <summary>
        /// Collapses the per-device variants of each mode into one value, so the name tables need
        /// only one entry per kind.
        /// </summary>
        private enum CommonMode
        {
            Unknown, Continence, Sports, Rehab, Fitness, Aethetics,
            EmgCustom, StimCustom, EtsCustom, PAndACustom, Tens
        };

        /// <summary>
        /// Unknown is shown with the same name as EmgCustom.
        /// </summary>
        private static readonly Dictionary<CommonMode, string> modeNames = new Dictionary<CommonMode, string>
        {
            { CommonMode.Unknown, "EMG Custom" },
            { CommonMode.Continence, "Urology" },
            { CommonMode.Sports, "Sports" },
            { CommonMode.Rehab, "Rehab" },
            { CommonMode.Fitness, "Fitness" },
            { CommonMode.Aethetics, "Aesthetics" },
            { CommonMode.EmgCustom, "EMG Custom" },
            { CommonMode.StimCustom, "STIM Custom" },
            { CommonMode.EtsCustom, "ETS Custom" },
            { CommonMode.PAndACustom, "P&A Custom" },
            { CommonMode.Tens, "Tens" },
        };

        private static readonly Dictionary<CommonMode, string> shortModeNames = new Dictionary<CommonMode, string>
        {
            { CommonMode.Unknown, "EMG" },
            { CommonMode.Continence, "UROL" },
            { CommonMode.Sports, "SPOR" },
            { CommonMode.Rehab, "REHA" },
            { CommonMode.Fitness, "FIT" },
            { CommonMode.Aethetics, "AETH" },
            { CommonMode.EmgCustom, "EMG" },
            { CommonMode.StimCustom, "STIM" },
            { CommonMode.EtsCustom, "ETS" },
            { CommonMode.PAndACustom, "P+A" },
            { CommonMode.Tens, "TENS" },
        };

        /// <summary>
        /// Every ClinicalMode handled outside the bravo range needs an entry here. A missing one
        /// makes GetTypeOfMode throw KeyNotFoundException, and makes the name methods return their
        /// fallback.
        /// </summary>
        private static readonly Dictionary<ClinicalMode, CommonMode> clinicalModes = new Dictionary<ClinicalMode, CommonMode>
        {
            { ClinicalMode.Unknown, CommonMode.Unknown },
            { ClinicalMode.MyoPlusContinence, CommonMode.Continence },
            { ClinicalMode.MyoPlusSports, CommonMode.Sports },
            { ClinicalMode.MyoPlusRehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlusFitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlusAethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlusEMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlusSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlusETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlusPAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.BmrNT1PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT2PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT3PatientMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT1TherapistMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT2TherapistMode, CommonMode.Unknown },
            { ClinicalMode.BmrNT3TherapistMode, CommonMode.Unknown },
            { ClinicalMode.MyoPlus2Continence, CommonMode.Continence },
            { ClinicalMode.MyoPlus2Sports, CommonMode.Sports },
            { ClinicalMode.MyoPlus2Rehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlus2Fitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlus2Aethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlus2EMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlus2STIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlus2ETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlus2PAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.MyoPlus2Tens, CommonMode.Tens },
            { ClinicalMode.MyoPlus4Continence, CommonMode.Continence },
            { ClinicalMode.MyoPlus4Sports, CommonMode.Sports },
            { ClinicalMode.MyoPlus4Rehab, CommonMode.Rehab },
            { ClinicalMode.MyoPlus4Fitness, CommonMode.Fitness },
            { ClinicalMode.MyoPlus4Aethetics, CommonMode.Aethetics },
            { ClinicalMode.MyoPlus4EMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.MyoPlus4STIMCustom, CommonMode.StimCustom },
            { ClinicalMode.MyoPlus4ETSCustom, CommonMode.EtsCustom },
            { ClinicalMode.MyoPlus4PAndACustom, CommonMode.PAndACustom },
            { ClinicalMode.MyoPlus4Tens, CommonMode.Tens },
            { ClinicalMode.MyoPlus4SBody, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SBack, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SShoulder, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SUpperArm, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SLowerArm, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SUpperLeg, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SLowerLeg, CommonMode.Unknown },
            { ClinicalMode.MyoPlus4SSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.SineBravo, CommonMode.Unknown },
            { ClinicalMode.DuoBravoU, CommonMode.Unknown },
            { ClinicalMode.DuoBravoN, CommonMode.Unknown },
            { ClinicalMode.DuoBravoNU, CommonMode.Unknown },
            { ClinicalMode.OtherEMGCustom, CommonMode.EmgCustom },
            { ClinicalMode.OtherSTIMCustom, CommonMode.StimCustom },
            { ClinicalMode.OtherETSCustom, CommonMode.EtsCustom },
        };

        /// <summary>
        /// Row i serves the mode whose value is SineBravo plus i, so row order must follow the enum
        /// order of the four bravo modes. The column is the program number. Index 0 is null, so
        /// program 0 yields a null name rather than the fallback. A program past the row end, such
        /// as 6 in the first row, is caught and gives "Unknown".
        /// </summary>
        private static readonly string[][] bravoModeNames = new string[][]
        {
            // MyoPlusL
            new string[] { null, "EMG Custom", "EMG Custom", "EMG Custom", "EMG-U", "EMG-N" },
            // MyoPlus2L
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom",
                "EMG", "ETS", "Stress 1", "Stress 2", "Stress 3", "Stress 4", "Mixed incontinence",
                "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence",
                "Pain 1", "Pain 2" },
            // MyoPlus4L
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom",
                "EMG", "ETS", "Force 1", "Force 2", "Force 3", "Force 4", "Relaxation", "Rehabilitation 1",
                "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2" },
            // EASY
            new string[] { null, "STIM Custom", "EMG Custom", "ETS Custom", "STIM-EMG-ETS Custom",
                "EMG - Urology", "EMG - Neurology", "ETS - Urology", "ETS - Neurology", "Stress 1", "Stress 2",
                "Stress 3", "Stress 4", "Mixed incontinence", "Force 1", "Force 2", "Force 3", "Force 4",
                "Relaxation", "Urge incontinence", "Stress- and Faecal-incontinence", "Mixed incontinence",
                "Rehabilitation 1", "Rehabilitation 2", "Partial peripheral paralysis", "Pain 1", "Pain 2" }
        };

        /// <summary>
        /// Has the same shape as bravoModeNames (rows of 6, 17, 17 and 27 entries), so a mode and
        /// program pair is valid in both tables or in neither.
        /// </summary>
        private static readonly string[][] shortBravoModeNames = new string[][]
        {
            // MyoPlusL
            new string[] { null, "EMG", "EMG", "EMG", "EMG-U", "EMG-N" },
            // MyoPlus2L
            new string[] { null, "STIM", "EMG", "ETS", "P+A",
                "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            // MyoPlus4L
            new string[] { null, "STIM", "EMG", "ETS", "P+A",
                "EMG", "ETS", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
            // EASY
            new string[] { null, "STIM", "EMG", "ETS", "ETS", "EMG-U", "EMG-N", "ETS-U", "ETS-N",
                "STIM", "STIM", "STIM", "STIM", "EMG", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM", "STIM",
                "STIM", "STIM", "STIM", "STIM", "STIM", "STIM" },
        };

        /// <summary>
        /// Predefined programs of the fixed modes are never custom. For SineBravo, programs 0 to 3
        /// are custom slots, and for the Duo variants programs 0 to 4 are; higher numbers are
        /// predefined. Every other mode, including Unknown and the custom modes, counts as custom.
        /// </summary>
        public static bool IsCustomMode(ClinicalMode mode, int prog)
        {
            switch (mode)
            {
                case ClinicalMode.MyoPlusContinence:
                case ClinicalMode.MyoPlusSports:
                case ClinicalMode.MyoPlusRehab:
                case ClinicalMode.MyoPlusFitness:
                case ClinicalMode.MyoPlusAethetics:
                case ClinicalMode.MyoPlus2Continence:
                case ClinicalMode.MyoPlus2Sports:
                case ClinicalMode.MyoPlus2Rehab:
                case ClinicalMode.MyoPlus2Fitness:
                case ClinicalMode.MyoPlus2Aethetics:
                case ClinicalMode.MyoPlus2Tens:
                case ClinicalMode.MyoPlus4Continence:
                case ClinicalMode.MyoPlus4Sports:
                case ClinicalMode.MyoPlus4Rehab:
                case ClinicalMode.MyoPlus4Fitness:
                case ClinicalMode.MyoPlus4Aethetics:
                case ClinicalMode.MyoPlus4Tens:
                case ClinicalMode.MyoPlus4SBody:
                case ClinicalMode.MyoPlus4SBack:
                case ClinicalMode.MyoPlus4SShoulder:
                case ClinicalMode.MyoPlus4SUpperArm:
                case ClinicalMode.MyoPlus4SLowerArm:
                case ClinicalMode.MyoPlus4SUpperLeg:
                case ClinicalMode.MyoPlus4SLowerLeg:
                    return false;
                case ClinicalMode.SineBravo:
                    return prog <= 3;
                case ClinicalMode.DuoBravoU:
                case ClinicalMode.DuoBravoN:
                case ClinicalMode.DuoBravoNU:
                    return prog <= 4;
                default:
                    return true;
            }
        }

        public static string GetModeName(ClinicalMode mode, int prog)
        {
            try
            {
                // This range check relies on the four bravo modes having consecutive enum values.
                if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU)
                    return bravoModeNames[(int)mode - (int)ClinicalMode.SineBravo][prog];
                return modeNames[clinicalModes[mode]];
            }
            catch
            {
                // Reached for a negative or too-large program in the bravo range, or for a mode
                // missing from clinicalModes.
                return "Unknown";
            }
        }

        public static string GetShortModeName(ClinicalMode mode, int prog)
        {
            try
            {
                if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU)
                    return shortBravoModeNames[(int)mode - (int)ClinicalMode.SineBravo][prog];
                return shortModeNames[clinicalModes[mode]];
            }
            catch
            {
                return "???";
            }
        }

        /// <summary>
        /// Bravo programs up to the custom limit are labeled "PC" plus the number. Later programs
        /// are renumbered from 1 with two digits, so SineBravo program 5 gives "EMG-N - P02" and
        /// SineBravo program 2 gives "EMG Custom - PC2". Other modes append " - P" plus the program
        /// number, as in MyoPlusSports with 3 giving "Sports - P3". Program 0 and mode Unknown get
        /// the bare name.
        /// </summary>
        public static string GetProgramName(ClinicalMode mode, int prog)
        {
            string name = GetModeName(mode, prog);
            if (mode >= ClinicalMode.SineBravo && mode <= ClinicalMode.DuoBravoNU)
            {
                int step = (mode == ClinicalMode.SineBravo) ? 3 : 4;
                if (prog <= step)
                    return string.Format("{0} - PC{1}", name, prog);
                return string.Format("{0} - P{1:00}", name, prog - step);
            }
            return string.Format(prog == 0 || mode == ClinicalMode.Unknown ? "{0}" : "{0} - P{1}", name, prog);
        }

        public static EmgEtsStim GetTypeOfMode(ClinicalMode mode, int program)
        {
            // The indexer throws for an unlisted mode, because this method has no catch.
            var common = clinicalModes[mode];
            if (common == CommonMode.EmgCustom)
                return EmgEtsStim.EMG;
            if (common == CommonMode.EtsCustom)
                return EmgEtsStim.ETS;
            if (common == CommonMode.StimCustom)
                return EmgEtsStim.ESTIM;
            // Non-custom modes are decided by the program's phases. A missing program counts as
            // EMG.
            var p = Programs.Program.GetProgram(mode, program);
            if (p == null)
                return EmgEtsStim.EMG;
            // ETS is checked first, so a program that mixes ETS and stimulation phases reports
            // ETS.
            bool etsf = p.Phases.Any(pp => pp.Type == PhaseType.Ets);
            if (etsf)
                return EmgEtsStim.ETS;
            // Any phase that is neither EMG nor ETS (ETS is already excluded above) makes the
            // program stimulation.
            bool stimf = p.Phases.Any(pp => pp.Type != PhaseType.Emg);
            if (stimf)
                return EmgEtsStim.ESTIM;
            return EmgEtsStim.EMG;
        }

        /// <summary>
        /// Listed stimulation variants give Stim and the three ETS variants give Ets. Every other
        /// phase type, including ones not listed, falls back to Emg.
        /// </summary>
        public static DeviceMode PhaseTypeToMode(CurrentPhaseType phaseType)
        {
            switch (phaseType)
            {
                case CurrentPhaseType.StimWorkModFreqRest:
                case CurrentPhaseType.StimWorkModPhaseRest:
                case CurrentPhaseType.StimWorkRest:
                case CurrentPhaseType.StimBurst:
                case CurrentPhaseType.StimModFreq:
                case CurrentPhaseType.StimModmA:
                case CurrentPhaseType.StimModPhase:
                case CurrentPhaseType.StimModFreqModPhase:
                case CurrentPhaseType.PAMode:
                case CurrentPhaseType.StimCon:
                case CurrentPhaseType.StimBst:
                case CurrentPhaseType.StimHan:
                case CurrentPhaseType.StimConWarmup:
                case CurrentPhaseType.StimSyn:
                case CurrentPhaseType.StimMod:
                case CurrentPhaseType.StimCon2:
                    return DeviceMode.Stim;
                case CurrentPhaseType.Ets:
                case CurrentPhaseType.Ets3:
                case CurrentPhaseType.Ets2:
                    return DeviceMode.Ets;
                default:
                    return DeviceMode.Emg;
            }
        }

        /// <summary>
        /// Converts a raw device integer into a typed value. Threshold 2 means Manual, and anything
        /// else means Auto. SoundMode 1 to 3 map to Above, Below and Continuous, and anything else
        /// means Off. Delay and ramp values are tenths of a second, returned as a double, so 15
        /// gives 1.5. Settings not listed return null.
        /// </summary>
        public static object GetSettingValueToObject(SettingType setting, int value)
        {
            switch (setting)
            {
                case SettingType.PhaseType:
                    return (PhaseType)value;
                case SettingType.Threshold:
                    return value == 2 ? AutoManual.Manual : AutoManual.Auto;
                case SettingType.SoundMode:
                    switch (value)
                    {
                        case 1:
                            return SoundMode.Above;
                        case 2:
                            return SoundMode.Below;
                        case 3:
                            return SoundMode.Continuous;
                        default:
                            return SoundMode.Off;
                    }
                case SettingType.Emg2:
                    // For Emg2, 3 returns an OnOff value while 1 and 2 return WideNarrow, so
                    // callers must check the runtime type.
                    return value == 3 ? OnOff.Off : (object)(value == 1 ? WideNarrow.Wide : WideNarrow.Narrow);
                case SettingType.Emg1:
                    return value == 1 ? WideNarrow.Wide : WideNarrow.Narrow;
                case SettingType.Delay:
                case SettingType.RampUp:
                case SettingType.RampDown:
                    return value * 0.1;
            }
            return null;
        }

        /// <summary>
        /// When the first byte is 0, the id is the second byte; otherwise it is the third. For
        /// example, {0, 7} gives 7 and {5, 1, 9} gives 9. Arrays too short for the chosen position,
        /// such as {5, 1} or {0}, give 0.
        /// </summary>
        public static byte GetPacketId(byte[] data)
        {
            if (data.Length >= 2)
            {
                if (data[0] == 0)
                    return data[1];
                if (data.Length >= 3)
                    return data[2];
            }
            return 0;
        }
    }
}
